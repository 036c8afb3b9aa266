using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm
{
    // ── 공용 치수·상수 ──
    private const int ResumeWaitSeconds = 30;                 // 업데이터 종료 뒤 카드 쓰기 멎음 대기(초)
    private const int QuietBlockReportGapMinutes = 92;
    private const int IdleSecondsBeforeUpdate = 600;          // 마지막 입력 뒤 조용한 업데이트까지(초, 기본값)
    private const int VerifyBoxHeight = 86;
    private const int VerifyBoxTop = 160;
    private const int FirstRowTop = 76;
    private const float PreLoginLeftRatio = 0.0273f;          // 본문 왼쪽 끝(창 폭 비율) — 그림 칸도 여기서(원격지원·문의 창과 같은 비율)
    private const float PreLoginRightRatio = 0.961f;          // 본문 오른쪽 끝(창 폭 비율)
    private const string IconFontName = "Segoe MDL2 Assets";  // OS 아이콘 글꼴
    private int BannerPadTop => Px(4);
    private int BannerPadBottom => Px(8);
    private readonly string WeatherRegistryPath = @"Software\Dalvavel\Weather";

    // ── 상태 필드 ──
    private bool _loggedIn => _loginAccount != null;
    private string _lastInavi3dUidLine = "";
    private int _stripH;
    private Panel pnlTitleStrip = null!;
    private Control btnWinClose = null!;
    private Control btnWinMin = null!;
    private Image? _noticeBgImg;
    private Panel _brandPanel = null!;
    private LoginCardLayout? _cardLayout;   // 로그인 카드 안 배치(입력칸·체크·버튼)
    private int _brandInkLimit;
    private double _shineT;
    private Timer _shineTimer = null!;
    private bool _verPillHover;
    private Rectangle _verPillRect;
    private bool _searchHot;
    private bool _targetDriveHot;

    private Panel _sideArt = null!;
    private int _sideArtWidth;
    private Panel _preLoginArt = null!;
    private Timer _artPulseTimer = null!;
    private float _artPulse;
    private int _artPulseStep;
    private int _artTick;
    private float _carT;
    private bool _carForward = true;
    private float _waveT;
    private bool _drawingMainArt;
    private readonly List<Panel> _overlayArts = new();
    private readonly List<Control> _externalArts = new();

    private Image? _bannerImage;
    private string _bannerLink = "";
    private Panel? _bottomBanner;
    private Rectangle _guideRect, _marketRect, _gameRect;
    private bool _bottomBarAutoFitHooked;

    private Panel _soundBtn = null!;
    private ToolTip _soundTip = null!;
    private Timer _soundTick = null!;
    private readonly Stopwatch _soundClock = Stopwatch.StartNew();
    private double _soundBurstUntil;
    private bool _soundHover;
    private float _soundLife;
    private bool _soundOn;
    private float _soundSlash;

    private Panel? _pnlQna;
    private ComboBox _qaKind = null!;
    private TextBox _qaId = null!, _qaBranch = null!, _qaCell = null!, _qaPhone = null!, _qaBody = null!;
    private Label _qaIdCheck = null!;
    private EmailInput _qaEmail = null!;

    // 인증 그림 창과 메뉴 결과 줄의 급한 확인 상태. 이 추출본에는 이것들을 만드는 곳이 없어 늘 비어 있다.
    private frmVerifyArt? VerifyForm;
    private MenuResultRowState? MenuResultRow;

    private sealed class frmVerifyArt : Form
    {
        public static frmVerifyArt? Instance;
        public bool ValueArtPaused;
        public bool Value01Urgent;
        public void RequestArtRender() => Invalidate();
    }

    private sealed class MenuResultRowState
    {
        public bool UrgentCheckOn;
        public int UrgentCheckRemaining;
    }

    private sealed partial class cq
    {
        public MainForm dkk = null!;
        public Form child = null!;
        public bool matchWidth, matchHeight, closeOnMinimize, driving, hiddenWithMain;
        public Func<int>? topScreenY;
        public Point offset;
    }

    private sealed partial class df
    {
        public MainForm dma => owner;
    }

    // ── 메서드 ──
    private int Px(int v) => (int)(v * this.CurrentDpi / 96f);

    // 다른 스레드에서도 UI 스레드에서 뒤에 돌도록 올린다. 창이 닫혔으면 버린다.
    private void UiPost(Action a)
    {
        if (a == null || IsDisposed || Disposing) return;
        try
        {
            if (IsHandleCreated) BeginInvoke(a);
            else if (!InvokeRequired) a();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    // 진행 카드의 작업 기록 칸에 시각과 함께 한 줄 적는다.
    private void AppendLog(string msg)
    {
        if (InvokeRequired) { UiPost(() => AppendLog(msg)); return; }
        if (txtLog == null || txtLog.IsDisposed) return;
        txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
    }

    // 둥근 입력칸 둘레에 옅은 빛 테두리를 그려 크림 배경에서 칸이 보이게 한다.
    private void ApplyCardFieldGlow(Panel card)
    {
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(Color.FromArgb(70, 120, 160, 220), 1.5f);
            foreach (Control c in card.Controls)
            {
                if (!c.Visible || !(c is TextBox || c is ComboBox || c is Panel)) continue;
                var r = Rectangle.Inflate(c.Bounds, 1, 1);
                using var gp = UiStyle.RoundedRect(r, Px(6));
                e.Graphics.DrawPath(pen, gp);
            }
        };
        card.Invalidate();
    }

    // ── 하단 배너(진행 카드 아래, ▶ 업데이트 시작 위) ──
    private void BannerBoxEdges(int width, out int left, out int right)
    {
        left = Px(10);
        right = width - Px(10);
    }

    // 그림 왼쪽 끝 색으로 띠를 채워 그림과 이어 보이게 한다.
    private Color BannerEdgeColor()
    {
        try
        {
            if (_bannerImage is Bitmap bmp && bmp.Width > 0 && bmp.Height > 0)
                return Color.FromArgb(255, bmp.GetPixel(0, bmp.Height / 2));
        }
        catch { }
        return Color.FromArgb(243, 247, 252);
    }

    private void BuildBottomBanner()
    {
        var banner = new Panel { Dock = DockStyle.Bottom, BackColor = Color.Transparent, Cursor = Cursors.Default };
        EnableDoubleBuffer(banner);
        var bp = new BannerPainter { banner = banner, owner = this };
        banner.Paint += bp.OnBannerPaint;
        banner.MouseMove += bp.OnBannerMouseMove;
        banner.Click += bp.OnBannerClick;
        banner.Resize += bp.OnBannerResize;
        grpProgress.Controls.Add(banner);
        _bottomBanner = banner;
        FitBannerHeight();
    }

    private void FitBannerHeight()
    {
        var b = _bottomBanner;
        if (b == null || b.IsDisposed) return;
        int h = BannerPadTop + Px(48) + BannerPadBottom;
        if (b.Height != h) b.Height = h;
    }

    private void SetBottomBanner(Image img, string link)
    {
        _bannerImage = img;
        _bannerLink = link ?? "";
        var b = _bottomBanner;
        if (b != null && !b.IsDisposed) b.Invalidate();
    }

    private void DrawPill(Graphics g, Rectangle r, string text, Color fill)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var gp = UiStyle.RoundedRect(r, r.Height / 2))
        using (var br = new SolidBrush(fill))
            g.FillPath(br, gp);
        using var f = new Font("맑은 고딕", 9f, FontStyle.Bold);
        TextRenderer.DrawText(g, text, f, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    private void DrawGuidePill(Graphics g, Rectangle r) => DrawPill(g, r, "📖 사용 안내", UiAccent);
    private void DrawMarketPill(Graphics g, Rectangle r) => DrawPill(g, r, "🛒 마켓", Color.FromArgb(232, 120, 82));
    private void DrawGamePill(Graphics g, Rectangle r) => DrawPill(g, r, "🎮 게임", Color.FromArgb(48, 124, 205));

    private void ShowUsageGuide() => NaviUpdateGuidePictureHelper.ShowGuideWindow(this,
        NaviUpdateGuidePictureHelper.GetEffectiveWebPageUrl(NaviUpdateGuidePictureHelper.GuideUrlUpdate));

    private async void ShowMarket()
    {
        if (_loginAccount == null) { AppendLog("[마켓] 로그인 뒤에 열 수 있습니다."); return; }
        var acc = _loginAccount;
        var (phone, region) = await new Dalvavel.Core.Services.MarketService().ShopContactAsync(acc.Id);
        OpenMenuTab("market", () => new MarketForm(acc.Id, acc.BranchName, region, phone), false);
    }

    private void ShowGames()
    {
        if (_loginAccount == null) { AppendLog("[게임] 로그인 뒤에 열 수 있습니다."); return; }
        var acc = _loginAccount;
        OpenMenuTab("games", () => new GameForm(acc.Id, acc.BranchName, AppendLog), false);
    }

    // ── 창 틀·제목 띠 ──
    private void DrawHeaderHairline(object sender, PaintEventArgs e)
    {
        var c = (Control)sender;
        using var pen = new Pen(Color.FromArgb(40, 255, 255, 255));
        e.Graphics.DrawLine(pen, 0, c.ClientSize.Height - 1, c.ClientSize.Width, c.ClientSize.Height - 1);
    }

    private void DrawTitleStripSeam(object sender, PaintEventArgs e)
    {
        var c = (Control)sender;
        using var pen = new Pen(Color.FromArgb(60, 120, 170, 230));
        e.Graphics.DrawLine(pen, 0, c.ClientSize.Height - 1, c.ClientSize.Width, c.ClientSize.Height - 1);
    }

    private void LayoutTitleButtons()
    {
        if (pnlTitleStrip == null || btnWinClose == null || btnWinMin == null) return;
        btnWinClose.Location = new Point(pnlTitleStrip.ClientSize.Width - btnWinClose.Width - Px(10), (_stripH - btnWinClose.Height) / 2);
        btnWinMin.Location = new Point(btnWinClose.Left - btnWinMin.Width - Px(6), (_stripH - btnWinMin.Height) / 2);
    }

    private void OuterFormResize(object sender, EventArgs e)
    {
        LayoutTitleButtons();
        pnlTitleStrip?.Invalidate();
    }

    // 제목 띠는 맨 끝 자식이어야 위쪽 가장자리를 먼저 차지한다. 다른 패널이 뒤에 붙었으면 되돌린다.
    private void ReinstallDockIfNeeded()
    {
        if (pnlTitleStrip == null || pnlTitleStrip.IsDisposed || !Controls.Contains(pnlTitleStrip)) return;
        if (Controls.GetChildIndex(pnlTitleStrip) != Controls.Count - 1)
            Controls.SetChildIndex(pnlTitleStrip, Controls.Count - 1);
    }

    // 버전 알약 클릭 = 앱 다시 설치(최신판을 다시 받아 덮어씀).
    private async void ReinstallByUserAsync()
    {
        try
        {
            if (MessageBox.Show(this, "맵토리를 다시 설치할까요?\n최신 판을 다시 받아 덮어씁니다.", "다시 설치",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            AppendLog("[다시 설치] 사용자가 버전 알약을 눌러 다시 설치합니다.");
            await CheckForAppUpdateAsync(overrideBlock: true, forceFull: true);
        }
        catch (Exception ex) { AppendLog("[다시 설치] 실패: " + ex.Message); }
    }

    // ── 본문·목록 ──
    private df? _dfHooks;
    private df DfHooks => _dfHooks ??= new df { owner = this };

    private void DrawResultBodyPanel(object sender, PaintEventArgs e) => DfHooks.OnSearchAreaPaint(sender, e);
    private void PaintModelCell(object sender, DataGridViewCellPaintingEventArgs e) => DfHooks.OnModelsCellPainting(sender, e);
    private void SetupModelListPainting() => dgvModels.SelectionChanged += DfHooks.OnModelsSelectionChanged;

    // 로그아웃 상태에서 목록 선택이 바뀌면 옆 그림을 다시 그려 눈길을 끈다.
    private void UpdateAttentionMotion() => RefreshSideArt();

    private void Place(Control c, int x, int y) => c.Location = new Point(Px(x), Px(y));

    // ── 입력칸·버튼 모양 ──
    private void RoundButton(Button b, int radius)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        Roundify(b, Px(radius));
    }

    private void SmoothRoundButton(Button b, Color fill, int radius, Color fore = default)
    {
        b.BackColor = fill;
        if (fore != default) b.ForeColor = fore;
        b.Cursor = Cursors.Hand;
        RoundButton(b, radius);
    }

    private void StyleCombo(ComboBox c, Color fill = default)
    {
        c.FlatStyle = FlatStyle.Flat;
        if (fill != default) c.BackColor = fill;
    }

    // 입력칸을 둥근 테두리 판 안에 넣는다. 판은 입력칸 자리를 그대로 차지한다.
    private Panel RoundInput(Control input, int radius, int padX, int padY, Color? fill)
    {
        var parent = input.Parent;
        var wrap = new Panel { BackColor = fill ?? input.BackColor, Anchor = input.Anchor };
        var w = new RoundedInputWrap { wrap = wrap, radius = Px(radius), input = input, owner = this, px = Px(padX), py = Px(padY), combo = input as ComboBox };
        wrap.Bounds = new Rectangle(input.Left - w.px, input.Top - w.py, input.Width + w.px * 2, input.Height + w.py * 2);
        if (parent != null)
        {
            int idx = parent.Controls.GetChildIndex(input);
            parent.Controls.Add(wrap);
            parent.Controls.SetChildIndex(wrap, idx);
        }
        input.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        input.Parent = wrap;
        EnableDoubleBuffer(wrap);
        wrap.Paint += w.OnWrapPaint;
        wrap.Resize += w.OnWrapResize;
        wrap.Layout += w.OnWrapLayout;
        input.SizeChanged += w.OnInputSizeChanged;
        input.Enter += w.OnInputEnter;
        input.Leave += w.OnInputLeave;
        // 목록 칸은 제 펼침 단추 자리에 둥근 칸 색의 꺾쇠 단추를 얹는다(누르면 목록이 펼쳐진다).
        if (w.combo != null)
        {
            w.arrow = new Panel { Width = SystemInformation.VerticalScrollBarWidth, BackColor = wrap.BackColor, Cursor = Cursors.Hand, Parent = wrap };
            w.arrow.Paint += w.OnArrowPaint;
            w.arrow.Click += w.OnArrowClick;
        }
        w.ApplyWrapRegion();
        w.LayoutInput();
        return wrap;
    }

    // 아이콘 글꼴 글리프 + 글자. 글리프는 정사각 box(논리 px) 안에 그린다.
    private void SetButtonIcon(Button b, char glyph, string text, Color color, int box)
    {
        var old = b.Image;
        b.Image = RenderGlyph(glyph, Px(box), Px(6), color);
        old?.Dispose();
        b.Text = text;
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
    }

    // 사이드바 아이콘 반짝임: 버튼마다 밝은 글리프 그림을 만들어 두고 하나씩 잠깐 바꿔 보인다.
    private void StartNavBlink(params Button[] buttons)
    {
        var items = new List<NavBlinkItem>();
        foreach (var b in buttons)
        {
            if (b?.Image is not Bitmap normal) continue;
            items.Add(new NavBlinkItem { Button = b, Normal = normal, Bright = Brighten(normal) });
        }
        if (items.Count == 0) return;
        int i = 0;
        var t = new Timer { Interval = 900 };
        t.Tick += (_, _) =>
        {
            var prev = items[(i + items.Count - 1) % items.Count];
            if (!prev.Button.IsDisposed) prev.Button.Image = prev.Normal;
            var cur = items[i % items.Count];
            if (!cur.Button.IsDisposed && UiArtCache.ShowMotion) cur.Button.Image = cur.Bright;
            i = (i + 1) % items.Count;
        };
        t.Start();
        FormClosed += (_, _) => { t.Stop(); t.Dispose(); };
    }

    private static Bitmap Brighten(Bitmap src)
    {
        var dst = new Bitmap(src.Width, src.Height);
        using var g = Graphics.FromImage(dst);
        var cm = new System.Drawing.Imaging.ColorMatrix(new[]
        {
            new float[] { 1, 0, 0, 0, 0 }, new float[] { 0, 1, 0, 0, 0 }, new float[] { 0, 0, 1, 0, 0 },
            new float[] { 0, 0, 0, 1, 0 }, new float[] { .35f, .35f, .35f, 0, 1 }
        });
        using var ia = new System.Drawing.Imaging.ImageAttributes();
        ia.SetColorMatrix(cm);
        g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
        return dst;
    }

    // ── 로그인 전 화면 ──
    private void SyncPreLoginVisuals()
    {
        if (_preLoginArt != null && !_preLoginArt.IsDisposed)
            new PreLoginArtLayout { owner = this, art = _preLoginArt }.LayoutArt();
        if (_loginCard is { IsDisposed: false } card)
        {
            // 카드 안 컨트롤은 디자이너의 헤더 좌표로 옮겨 와 있다: 카드 기준으로 다시 놓는다.
            if (_cardLayout?.card != card)
            {
                _cardLayout = new LoginCardLayout { owner = this, card = card, sc = this.CurrentDpi / 96f };
                card.Paint += _cardLayout.OnCardPaint;
            }
            _cardLayout.LayoutCard();
        }
        ArrangePreLoginBar();
        ArrangeBottomBar();
    }

    // ── 미니 그림 ──
    // 결과 옆 미니 그림 판: 모서리를 크기마다 둥글게 깎고, 그림 박자 타이머에 차·물결 움직임을 붙인다.
    private void DrawSideArt(Panel art)
    {
        var a = new SideArtAnimator { art = art, owner = this };
        a.ApplyArtRegion();
        art.Resize += a.OnArtResize;
        // 박자 타이머는 이 호출 뒤에 만들어지므로 창이 뜰 때 붙인다.
        Load += (_, _) => { if (_artPulseTimer != null) _artPulseTimer.Tick += a.OnPulseTick; };
    }

    private void DrawQnaArt(Graphics g, Size size) => DrawSideArt(g, size, false, "qna");

    // 경로를 따라 오가는 차(_carT: 0=출발점, 1=도착점).
    private void DrawRouteCar(Graphics g, PointF[] pts, int size)
    {
        if (pts == null || pts.Length < 2) return;
        float total = 0;
        for (int k = 1; k < pts.Length; k++) total += Dist(pts[k - 1], pts[k]);
        if (total <= 0) return;
        float want = total * Math.Max(0f, Math.Min(1f, _carT)), run = 0;
        PointF at = pts[0];
        for (int k = 1; k < pts.Length; k++)
        {
            float d = Dist(pts[k - 1], pts[k]);
            if (run + d >= want && d > 0)
            {
                float f = (want - run) / d;
                at = new PointF(pts[k - 1].X + (pts[k].X - pts[k - 1].X) * f, pts[k - 1].Y + (pts[k].Y - pts[k - 1].Y) * f);
                break;
            }
            run += d;
            at = pts[k];
        }
        float r = Px(size) / 2f;
        using (var body = new SolidBrush(Color.FromArgb(255, 196, 60)))
            g.FillEllipse(body, at.X - r, at.Y - r, r * 2, r * 2);
        using (var edge = new Pen(Color.White, Math.Max(1f, Px(2))))
            g.DrawEllipse(edge, at.X - r, at.Y - r, r * 2, r * 2);

        static float Dist(PointF a, PointF b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    // 오른쪽 위에 지역·기온. 날씨를 아직 못 받았으면 그리지 않는다.
    private void DrawWeather(Graphics g, int w)
    {
        var wi = _weather;
        if (wi == null) return;
        string text = $"{wi.Region} {wi.Temperature:0.#}°C";
        using var f = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        Size sz = TextRenderer.MeasureText(g, text, f, Size.Empty, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, text, f, new Point(w - sz.Width - Px(12), Px(10)), Color.White, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
    }
}
