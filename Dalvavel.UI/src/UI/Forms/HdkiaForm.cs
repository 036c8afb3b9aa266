/*
 * Shows a dialog with a five-by-three grid of clickable brand tiles, each tied to a PageAction
 * value. Clicking a tile stores its value in Selected and closes the form, so the caller reads
 * Selected after the form closes, and None means no tile was clicked. The constructor sizes the
 * client area from an optional target width. It then creates every tile through AddTile, which
 * records each panel with its grid row and column in _tiles, and calls LayoutTiles. OnResize runs
 * LayoutTiles again, so the grid stays centred at a 204:172 tile ratio. Each tile paints itself,
 * either as a crop of the embedded page image or as a caption with a coloured bar for its row.
 */
using Dalvavel.UI;
using Dalvavel.Core;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 순정 업그레이드 — 「순정차량 바로실행」: 현대·기아·제네시스·지니·기타 브랜드 버튼 15개.
/// 페이지 이미지가 있으면 원본 이미지의 해당 영역을 잘라 타일에 그린다.
/// </summary>
public class HdkiaForm : Form
{
    // 행별 색: 이미지가 없을 때 라벨 타일 아래에 깔리는 막대 색.
    private static readonly System.Drawing.Color RowNavy  = System.Drawing.Color.FromArgb(26, 43, 76);   // 현대·기아·제네시스
    private static readonly System.Drawing.Color RowPink  = System.Drawing.Color.FromArgb(240, 130, 170); // 지니
    private static readonly System.Drawing.Color RowGreen = System.Drawing.Color.FromArgb(150, 170, 120); // 기타

    /// <summary>
    /// The header label is created in the constructor and re-centred by LayoutTiles on every layout
    /// pass.
    /// </summary>
    private Label _lblHeader;
    /// <summary>
    /// Height of the card title band returned by ApplyCardChrome; every vertical position in the
    /// form is measured from below it.
    /// </summary>
    private int _bandH;

    /// <summary>탭 결과. <see cref="PageAction.None"/>이면 취소.</summary>
    public PageAction Selected { get; private set; }

    /// <summary>
    /// Reads the embedded page image once for the static PageImage field; any exception while
    /// opening or loading it yields null, and tiles then paint their caption fallback instead.
    /// </summary>
    private static System.Drawing.Image LoadPageImage()
    {
        try
        {
            using var s = typeof(HdkiaForm).Assembly.GetManifestResourceStream(
                "Dalvavel.UI.Resources.hdkia_page.jpg");
            return UiImage.Load(s);
        }
        catch
        {
            // 이미지가 없어도 동작한다(타일은 라벨만 표시).
            return null;
        }
    }

    // ── 15개 페이지 코드(내부 식별자) ─────────
    public enum PageAction
    {
        /// <summary>
        /// None is the enum's default value, so Selected stays None unless a tile is clicked.
        /// </summary>
        None,
        Hyundai, Kia, Genesis, CommercialHyundai,                 // 1행 현대/기아/제네시스
        GiniPorter2New, GiniPorter2Old, GiniBonggoNew, GiniBonggoOld, GiniVeracruz,   // 2행 지니
        GiniSsangyong, SearchSamsung, CommercialTata, Volkswagen, Chevrolet, ToyotaLexus // 3행 기타
    }

    // 타일 이미지를 모두 담은 단일 원본. 각 타일은 SourceTileRect 영역을 잘라 그린다.
    private static readonly System.Drawing.Image PageImage = LoadPageImage();

    // 폼 크기는 전달값(targetWidth)을 따르고, 전달값이 없으면 기본 타일 폭으로 계산한다.
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);
    /// <summary>
    /// Each tile panel with the grid row and column it was added at; LayoutTiles uses these to
    /// recompute bounds on every resize.
    /// </summary>
    private readonly List<(System.Windows.Forms.Panel tile, int row, int col)> _tiles = new();

    public HdkiaForm(int? targetWidth = null)
    {
        StartPosition = FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.White;
        ShowInTaskbar = false;
        // Must run before top is computed below, because the returned band height shifts the whole
        // grid down.
        _bandH = UiStyle.ApplyCardChrome(this, "🚗", "순정차량 바로실행");

        var gap  = S(10);                             // 타일 사이 여백
        var padX = S(26);                             // 좌우 여백
        var top  = _bandH + S(44);                    // 설명 라벨 아래부터 시작
        // At 96 DPI with targetWidth 1200, tileW = (1200 - 52 - 40) / 5 = 221; a missing width, or
        // one not above S(400), falls back to S(176).
        int tileW = targetWidth.HasValue && targetWidth.Value > S(400)
            ? (targetWidth.Value - padX * 2 - gap * 4) / 5
            : S(176);                                 // 전달값 없음 → 기본 타일 폭
        // Continuing the example, tileH = 221 * 172 / 204 = 186 after integer division.
        int tileH = tileW * 172 / 204;                // 타일 비율 204:172
        var metrics = new TileMetrics { tileW = tileW, tileH = tileH };
        // Setting ClientSize raises a resize, but LayoutTiles returns early here because _tiles is
        // still empty; the explicit call at the end of the constructor does the first real layout.
        ClientSize = new System.Drawing.Size(padX * 2 + tileW * 5 + gap * 4,
                                             top + tileH * 3 + gap * 2 + S(24));

        _lblHeader = new Label
        {
            Text      = "현대 / 기아 / 제네시스 / 현대상용 / 폭스바겐 · 포터2 · 봉고3 · 베라크루즈 · 쌍용 / 르노삼성 / 타타대우 / 쉐보레 / 토요타·렉서스 업그레이드",
            // 제목 바 바로 아래(타일 위)에 둔다
            Font      = new System.Drawing.Font("맑은 고딕", 10f),
            ForeColor = System.Drawing.Color.FromArgb(120, 130, 145),
            AutoSize  = true,
            BackColor = System.Drawing.Color.White,
        };
        Controls.Add(_lblHeader);

        // ── 1행: 현대/기아/제네시스 업그레이드 + 폭스바겐 + 현대상용 ──
        AddTile(0, 0, 0, 0, "현대자동차 업그레이드", RowNavy, PageAction.Hyundai, ref metrics);
        // Arguments are the grid row and column, then the source-image row and column; they match
        // in every call, so each tile shows the image cell at its own grid position.
        AddTile(0, 1, 0, 1, "기아자동차 업그레이드", RowNavy, PageAction.Kia, ref metrics);
        AddTile(0, 2, 0, 2, "제네시스 업그레이드", RowNavy, PageAction.Genesis, ref metrics);
        AddTile(0, 3, 0, 3, "폭스바겐 순정", RowNavy, PageAction.Volkswagen, ref metrics);
        AddTile(0, 4, 0, 4, "현대상용 자동차 업그레이드", RowNavy, PageAction.CommercialHyundai, ref metrics);

        // ── 2행: 지니 ──
        AddTile(1, 0, 1, 0, "포터2(19년9월이후버전)", RowPink, PageAction.GiniPorter2New, ref metrics);
        AddTile(1, 1, 1, 1, "포터2(19년8월이전버전)", RowPink, PageAction.GiniPorter2Old, ref metrics);
        AddTile(1, 2, 1, 2, "봉고3(19년9월이후버전)", RowPink, PageAction.GiniBonggoNew, ref metrics);
        AddTile(1, 3, 1, 3, "봉고3(19년8월이전버전)", RowPink, PageAction.GiniBonggoOld, ref metrics);
        AddTile(1, 4, 1, 4, "베라크루즈 지니모델", RowPink, PageAction.GiniVeracruz, ref metrics);

        // ── 3행: 기타 ──
        AddTile(2, 0, 2, 0, "쌍용자동차 업그레이드", RowGreen, PageAction.GiniSsangyong, ref metrics);
        AddTile(2, 1, 2, 1, "르노삼성자동차 업그레이드", RowGreen, PageAction.SearchSamsung, ref metrics);
        AddTile(2, 2, 2, 2, "타타대우 트럭 업그레이드", RowGreen, PageAction.CommercialTata, ref metrics);
        AddTile(2, 3, 2, 3, "쉐보레 텔루나비", RowGreen, PageAction.Chevrolet, ref metrics);
        AddTile(2, 4, 2, 4, "토요타 / 렉서스\n아이나비3D", RowGreen, PageAction.ToyotaLexus, ref metrics);

        // Tiles were created with a size only, so this call gives them their positions and also
        // places the header label.
        LayoutTiles();
    }

    /// <summary>창 크기에 맞춰 타일을 재배치한다(중앙 정렬). 타일은 창을 꽉 채우지 않고
    /// 항상 가운데에 모여 있는 형태를 유지한다.</summary>
    private void LayoutTiles()
    {
        // Guards the resize that setting ClientSize raises before any tile exists.
        if (_tiles.Count == 0) return;
        var gap  = S(10);
        var padX = S(26);
        var top  = _bandH + S(44);                        // 설명 라벨 아래부터
        var bottomPad = S(24);                            // 하단 여백
        int availW = ClientSize.Width - padX * 2 - gap * 4;
        int availH = ClientSize.Height - top - bottomPad - gap * 2;
        // When the window is too small, tiles keep their previous bounds rather than shrinking
        // further.
        if (availW < S(200) || availH < S(150)) return;
        // 204:172 비율을 유지한 채 창에 들어맞는 최대 크기로 키운다
        int tileW = availW / 5;
        int tileH = tileW * 172 / 204;
        // If three rows at width-driven height overflow, height drives instead: with availW 1105
        // and availH 450, tileH 186 * 3 = 558 > 450, so tileH = 150 and tileW = 150 * 204 / 172 =
        // 177.
        if (tileH * 3 > availH) { tileH = availH / 3; tileW = tileH * 204 / 172; }
        int totalW = tileW * 5 + gap * 4;
        int totalH = tileH * 3 + gap * 2;
        // For a 1197-wide client and tileW 177, totalW = 925 and left = (1197 - 925) / 2 = 136;
        // Max keeps at least the side padding.
        int left = Math.Max(padX, (ClientSize.Width - totalW) / 2);
        // Centres the grid vertically in the space between the header area and the bottom padding,
        // never moving it above top.
        int y0 = top + Math.Max(0, (ClientSize.Height - top - bottomPad - totalH) / 2);
        foreach (var (tile, r, c) in _tiles)
            tile.SetBounds(left + c * (tileW + gap), y0 + r * (tileH + gap), tileW, tileH);
        // 설명 라벨도 중앙 정렬
        if (_lblHeader != null && !_lblHeader.IsDisposed)
        {
            // PreferredWidth is used because AutoSize may not have applied the label's final width
            // yet.
            _lblHeader.Location = new System.Drawing.Point((ClientSize.Width - _lblHeader.PreferredWidth) / 2,
                                                   _bandH + S(14));
        }
    }

    protected override void OnResize(System.EventArgs e)
    {
        base.OnResize(e);
        // Re-runs the centring layout so tiles scale with the window.
        LayoutTiles();
    }

    /// <summary>전체 이미지에서 row행·col열 타일의 원본 영역(px).
    /// 열은 192px 간격, 행은 행마다 정해진 위치·높이를 쓴다.</summary>
    private static System.Drawing.Rectangle SourceTileRect(int row, int col)
    {
        // Each row of the source image has its own offset and height, while columns are evenly
        // spaced.
        int y0 = row switch { 0 => 170, 1 => 330, _ => 476 };
        int h  = row switch { 0 => 134, 1 => 137, _ => 134 };
        // For example, row 1 col 2 gives x = 80 + 2 * 192 = 464, y = 330, width 184, height 137.
        return new System.Drawing.Rectangle(80 + col * 192, y0, 184, h);
    }

    private void AddTile(int row, int col, int srcRow, int srcCol, string caption,
                      System.Drawing.Color rowColor, PageAction action, ref TileMetrics metrics)
    {
        // Computed once per tile and captured by the paint handler, so painting does not recompute
        // it.
        var src = SourceTileRect(srcRow, srcCol);
        var tile = new Panel { Size = new System.Drawing.Size(metrics.tileW, metrics.tileH),
                               BackColor = System.Drawing.Color.White,
                               Cursor = System.Windows.Forms.Cursors.Hand };
        // A per-tile local captured by the handlers below, so each tile tracks its own hover
        // state.
        bool hover = false;
        tile.Paint += (s, e) =>
        {
            int W = tile.ClientSize.Width, H = tile.ClientSize.Height;
            var g = e.Graphics;
            // A negative source row selects a caption-only tile with a tinted inner box and a
            // row-coloured bottom bar.
            if (srcRow < 0)
            {
                // 이미지 없는 라벨 타일: 이름(캡션)만 표시한다.
                using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    g.FillRectangle(bg, 0, 0, W, H);
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(224, 230, 240), 1))
                    g.DrawRectangle(pen, 0, 0, W - 1, H - 1);
                // Alpha 28 gives a faint tint of the row colour inside the white tile.
                using (var soft = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(28, rowColor)))
                    g.FillRectangle(soft, S(10), S(10), W - S(20), H - S(26));
                System.Windows.Forms.TextRenderer.DrawText(g, caption,
                    new System.Drawing.Font("맑은 고딕", 11f, System.Drawing.FontStyle.Bold),
                    new System.Drawing.Rectangle(S(8), S(8), W - S(16), H - S(22)),
                    System.Drawing.Color.FromArgb(40, 50, 70),
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.WordBreak);
                using (var bar = new System.Drawing.SolidBrush(rowColor))
                    g.FillRectangle(bar, 0, H - S(6), W, S(6));
            }
            else if (PageImage != null)
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Scales the crop to fit without distortion: a 184x134 crop in a 221x186 tile
                // gives k ≈ 1.201, dw 221 and dh 160, centred with a 13 px top margin.
                float k = Math.Min((float)W / src.Width, (float)H / src.Height);
                int dw = (int)(src.Width * k), dh = (int)(src.Height * k);
                g.DrawImage(PageImage,
                    new System.Drawing.Rectangle((W - dw) / 2, (H - dh) / 2, dw, dh),
                    src, System.Drawing.GraphicsUnit.Pixel);
            }
            else
            {
                // 페이지 이미지 없음: 이름 라벨 + 행색 바로 표시
                using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(248, 248, 250)))
                    g.FillRectangle(bg, 0, 0, W, H);
                System.Windows.Forms.TextRenderer.DrawText(g, caption,
                    new System.Drawing.Font("맑은 고딕", 10f, System.Drawing.FontStyle.Bold),
                    new System.Drawing.Rectangle(0, 0, W, H),
                    System.Drawing.Color.FromArgb(55, 60, 70),
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.WordBreak);
                using (var bar = new System.Drawing.SolidBrush(rowColor))
                    g.FillRectangle(bar, 0, H - S(6), W, S(6));
            }
            // Drawn after every branch so the accent outline sits on top of the image or caption.
            if (hover)
            {
                using (var pen = new System.Drawing.Pen(UiStyle.Accent, S(2)))
                    g.DrawRectangle(pen, S(1), S(1), W - S(2) - 1, H - S(2) - 1);
            }
        };
        // Close runs after Selected is set, so the caller always sees the clicked value once the
        // form closes.
        tile.Click += (s, e) => { Selected = action; Close(); };
        // Invalidate forces a repaint so the hover outline appears or disappears immediately.
        tile.MouseEnter += (s, e) => { hover = true; tile.Invalidate(); };
        tile.MouseLeave += (s, e) => { hover = false; tile.Invalidate(); };
        Controls.Add(tile);
        // Registering the tile here is what lets LayoutTiles position it; a tile added without
        // this entry would never be moved.
        _tiles.Add((tile, row, col));
    }

    // 타일 초기 크기를 AddTile로 전달하기 위한 묶음(레이아웃은 LayoutTiles가 다시 계산한다).
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct TileMetrics { public int tileW, tileH; }
}
