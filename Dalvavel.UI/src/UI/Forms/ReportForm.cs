using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 📊 실적·고장 — 이 지점의 개월별 설치, 제조사별 비중, 자주 막히는 곳, 리더기 속도 (ShopReportService, 90일).
/// 메뉴 탭으로 뜬다.
/// </summary>
public class ReportForm : Form
{
    private readonly string _branchId;
    private readonly ShopReportService _svc = new();
    private ShopReportService.Report? _report;

    private readonly Label _headline, _reader;
    private readonly Panel _bars;
    private readonly ListView _troubles;
    private readonly ProgressBar _progress;

    private int S(int v) => (int)(v * this.CurrentDpi / 96.0);

    // db 는 부르는 쪽 모양대로 받는다 — 실적은 ShopReportService 가 자기 연결로 읽는다.
    public ReportForm(DatabaseService db, string branchId, string branchName)
    {
        _branchId = branchId ?? "";

        Text = "📊 실적·고장";
        FormBorderStyle = FormBorderStyle.None;
        BackColor = UiStyle.Page;
        ClientSize = new Size(S(980), S(640));

        var top = new Panel { Dock = DockStyle.Top, Height = S(84), BackColor = UiStyle.Surface };
        top.Controls.Add(new Label { Text = $"📊  실적·고장  ·  {branchName}", AutoSize = true, Location = new Point(S(18), S(14)),
                                     Font = new Font("맑은 고딕", 12f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy });
        _headline = new Label { Text = "불러오는 중...", AutoSize = true, Location = new Point(S(20), S(50)), Font = UiStyle.Body, ForeColor = UiStyle.Accent };
        top.Controls.Add(_headline);
        _progress = new ProgressBar { Location = new Point(S(700), S(20)), Size = new Size(S(240), S(14)), Maximum = 100 };
        top.Controls.Add(_progress);

        _bars = new Panel { Dock = DockStyle.Top, Height = S(270), BackColor = UiStyle.Surface };
        UiStyle.SetDoubleBuffered(_bars, true);
        _bars.Paint += (_, e) => PaintBars(e.Graphics);
        _bars.Resize += (_, _) => _bars.Invalidate();

        _reader = new Label { Dock = DockStyle.Top, Height = S(34), Font = UiStyle.Sub, ForeColor = UiStyle.TextBlack, Padding = new Padding(S(18), S(9), 0, 0) };

        _troubles = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                                   Font = UiStyle.BaseFont, BorderStyle = BorderStyle.None };
        _troubles.Columns.Add("자주 막히는 곳 (30일)", S(220));
        _troubles.Columns.Add("건수", S(60), HorizontalAlignment.Right);
        _troubles.Columns.Add("까닭", S(300));
        _troubles.Columns.Add("이렇게 하세요", S(360));

        Controls.Add(_troubles);
        Controls.Add(_reader);
        Controls.Add(_bars);
        Controls.Add(top);

        Load += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var progress = new Progress<int>(p => { if (!_progress.IsDisposed) _progress.Value = Math.Max(0, Math.Min(100, p)); });
        ShopReportService.Report r;
        try { r = await _svc.LoadAsync(_branchId, 90, progress); }
        catch (Exception ex) { if (!IsDisposed) _headline.Text = "불러오지 못했습니다 - " + ex.Message; return; }
        if (IsDisposed) return;
        _report = r;
        _progress.Visible = false;
        _headline.Text = r.Headline;
        _reader.Text = r.Reader.Total == 0 ? "리더기 속도: 최근 30일 기록 없음"
            : $"리더기 속도: 평균 쓰기 {r.Reader.AvgWriteMBs:0.0} MB/s · 느린 자리 {r.Reader.SlowPort}번 · 허브 {r.Reader.ViaHub}번 / {r.Reader.Total}번  {r.Reader.Advice}";
        _troubles.Items.Clear();
        foreach (var t in r.Troubles.OrderByDescending(t => t.Count))
            _troubles.Items.Add(new ListViewItem(new[] { t.What, t.Count.ToString(), t.Why, t.Fix }));
        _bars.Invalidate();
    }

    // 왼쪽 반: 개월별 설치 막대, 오른쪽 반: 제조사별 설치 막대 (가로).
    private void PaintBars(Graphics g)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int w = _bars.ClientSize.Width, h = _bars.ClientSize.Height, half = w / 2;
        using var title = new Font("맑은 고딕", 10f, FontStyle.Bold);
        using var small = new Font("맑은 고딕", 8.5f);
        using var navy = new SolidBrush(UiStyle.TitleNavy);
        using var gray = new SolidBrush(UiStyle.TextGray);
        g.DrawString("개월별 설치 (90일)", title, navy, S(18), S(10));
        g.DrawString("제조사별 설치", title, navy, half + S(18), S(10));
        if (_report == null) return;

        var months = _report.Months;
        int max = Math.Max(1, months.Select(m => m.Count).DefaultIfEmpty(0).Max());
        int areaTop = S(40), areaH = h - S(70), slot = months.Count == 0 ? 0 : (half - S(40)) / months.Count;
        using (var accent = new SolidBrush(UiStyle.Accent))
            for (int i = 0; i < months.Count; i++)
            {
                int bh = (int)(areaH * (months[i].Count / (double)max));
                var rect = new Rectangle(S(24) + i * slot + slot / 4, areaTop + areaH - bh, Math.Max(S(6), slot / 2), Math.Max(1, bh));
                g.FillRectangle(accent, rect);
                g.DrawString(months[i].Count.ToString(), small, navy, rect.X, rect.Y - S(16));
                g.DrawString(months[i].Label, small, gray, S(24) + i * slot, areaTop + areaH + S(4));
            }
        if (months.Count == 0) g.DrawString("기록 없음", small, gray, S(24), areaTop);

        var vendors = _report.Vendors.OrderByDescending(v => v.Count).Take(8).ToList();
        int vmax = Math.Max(1, vendors.Select(v => v.Count).DefaultIfEmpty(0).Max());
        int row = S(26), labelW = S(110), barW = half - labelW - S(90);
        using (var success = new SolidBrush(UiStyle.Success))
            for (int i = 0; i < vendors.Count; i++)
            {
                int y = areaTop + i * row;
                g.DrawString(vendors[i].Vendor, small, navy, half + S(18), y + S(3));
                int bw = (int)(barW * (vendors[i].Count / (double)vmax));
                g.FillRectangle(success, half + S(18) + labelW, y + S(4), Math.Max(1, bw), row - S(10));
                g.DrawString(vendors[i].Count.ToString(), small, gray, half + S(24) + labelW + bw, y + S(3));
            }
        if (vendors.Count == 0) g.DrawString("기록 없음", small, gray, half + S(18), areaTop);
    }
}
