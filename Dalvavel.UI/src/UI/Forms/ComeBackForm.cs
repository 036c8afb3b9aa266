/*
 * Shows customers who have not come back for a chosen span, so staff can contact them one by one.
 * `LoadAsync` runs when the form is shown and whenever the span combo or the phone-only checkbox
 * changes. It asks `CustomerCrmService` for up to 500 rows, caches them in `_rows`, fills the grid
 * and writes a summary line. The copy and CSV export actions read `_rows` rather than the grid.
 * `_loadGen` makes sure that only the newest of several overlapping loads updates the screen.
 */
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// "다시 오실 손님" — 한동안 방문이 없는 분을 모아 개별 연락으로 다시 찾아오게 한다.
/// </summary>
public sealed class ComeBackForm : Form
{
    private readonly CustomerCrmService _svc;
    private readonly Action<string>     _log;
    private readonly string?            _scopeAgency;

    private readonly ComboBox        _cmbYears;
    private readonly CheckBox        _chkPhoneOnly;
    private readonly DataGridView    _grid;
    private readonly Label           _lblStatus;
    /// <summary>
    /// Holds the rows from the most recent load that finished and was not superseded; `CopyPhones`
    /// and `ExportCsv` work from this list, not from the grid cells.
    /// </summary>
    private List<CrmCustomer>        _rows = [];
    /// <summary>
    /// A counter bumped by each `LoadAsync` call, so a load that was overtaken by a newer one can
    /// tell after its await and drop its result.
    /// </summary>
    private int                      _loadGen;

    /// <summary>
    /// Converts a size designed at 96 DPI to the current DPI; for example, at 144 DPI `S(100)`
    /// returns 150.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    public ComeBackForm(CustomerCrmService svc, Action<string> log, string? scopeAgency)
    {
        _svc = svc; _log = log; _scopeAgency = scopeAgency;
        BackColor = Color.FromArgb(244, 247, 251);
        ShowInTaskbar = false;
        ClientSize = new Size(S(1020), S(620));
        StartPosition = FormStartPosition.CenterParent;

        Controls.Add(new Label
        {
            Text = "📞 한동안 안 오신 손님입니다. 지도가 낡았을 때라 연락하기 좋습니다.",
            Location = new Point(S(24), S(58)), AutoSize = true, BackColor = Color.Transparent,
            Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
        });

        var lblSpan = new Label
        {
            Text = "얼마나 지났나", Location = new Point(S(28), S(96)), AutoSize = true,
            Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(70, 80, 95), BackColor = Color.Transparent,
        };
        Controls.Add(lblSpan);

        _cmbYears = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("맑은 고딕", 9f), BackColor = Color.White };
        _cmbYears.Items.AddRange(["6개월 넘음", "1년 넘음", "2년 넘음", "3년 넘음"]);
        // Index 2 is chosen before the `SelectedIndexChanged` handler is attached, so no load
        // fires here; the first load comes from the `Shown` event.
        _cmbYears.SelectedIndex = 2;
        _cmbYears.SelectedIndexChanged += async (_, _) => await LoadAsync();
        Controls.Add(UiStyle.RoundField(_cmbYears, new Point(S(126), S(90)), new Size(S(130), S(32)), null, Color.White));

        _chkPhoneOnly = new CheckBox
        {
            Text = "전화번호 있는 분만", Checked = true, AutoSize = true,
            Font = new Font("맑은 고딕", 9f), Location = new Point(S(274), S(97)), BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(70, 80, 95),
        };
        _chkPhoneOnly.CheckedChanged += async (_, _) => await LoadAsync();
        Controls.Add(_chkPhoneOnly);

        _grid = new DataGridView
        {
            Location = new Point(S(24), S(132)), Size = new Size(S(972), S(400)),
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true,
            Font = new Font("맑은 고딕", 9f),
        };
        UiStyle.StyleGrid(_grid, S(28));
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add("name",   "고객명");
        _grid.Columns.Add("phone",  "전화");
        _grid.Columns.Add("last",   "마지막");
        _grid.Columns.Add("ago",    "지났나");
        _grid.Columns.Add("car",    "차종");
        _grid.Columns.Add("navi",   "달아 드린 것 / 설치내역");
        _grid.Columns.Add("visits", "방문");
        _grid.Columns["name"].FillWeight     =  62;
        _grid.Columns["phone"].FillWeight    = 125;
        _grid.Columns["last"].FillWeight     =  88;
        _grid.Columns["ago"].FillWeight      =  72;
        _grid.Columns["car"].FillWeight      =  72;
        _grid.Columns["navi"].FillWeight     = 150;
        _grid.Columns["visits"].FillWeight   =  46;
        _grid.Columns["visits"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        
        // A double-click copies that row's phone number to the clipboard; header clicks (row -1)
        // and empty numbers are ignored, and clipboard errors are swallowed.
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var phone = _grid.Rows[e.RowIndex].Cells["phone"].Value?.ToString() ?? "";
            if (phone.Length == 0) return;
            try { Clipboard.SetText(phone); _lblStatus.Text = $"전화번호 {phone} 를 복사했습니다."; } catch { /* */ }
        };
        Controls.Add(_grid);

        _lblStatus = new Label
        {
            Location = new Point(S(28), S(556)), Size = new Size(S(560), S(34)),
            Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(90, 100, 115),
            BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true, Text = "찾는 중...",
        };
        Controls.Add(_lblStatus);

        // `Btn` places buttons from right to left by moving the captured `right` edge. At 96 DPI
        // the first button spans 828–996, and after the 10-pixel gap the second spans 662–818.
        int right = S(996);
        Button Btn(string text, int width, Color color, Action onClick)
        {
            right -= S(width);
            var b = UiStyle.MakeCardButton(text, new Point(right, S(548)), new Size(S(width), S(40)), color);
            b.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            b.Click += (_, _) => onClick();
            Controls.Add(b);
            right -= S(10);
            return b;
        }
        Btn("📄  엑셀로 내보내기", 168, UiStyle.Accent,  ExportCsv);
        Btn("📋  전화번호만 복사", 156, UiStyle.CancelGray, CopyPhones);

        UiStyle.ApplyCardChrome(this, "📞", "다시 오실 때가 된 손님", true, true, true, true);
        Shown += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Turns the combo index into a month count: 0→6, 1→12, 2→24, and anything else→36.
    /// </summary>
    private int Months => _cmbYears.SelectedIndex switch { 0 => 6, 1 => 12, 2 => 24, _ => 36 };
    /// <summary>
    /// Builds the span label used in the status text, the log and the export file name; for
    /// example, index 3 gives 36/12 = "3년".
    /// </summary>
    private string SpanText => _cmbYears.SelectedIndex == 0 ? "6개월" : $"{Months / 12}년";

    private async Task LoadAsync()
    {
        // Remembers this call's generation number; every later call increments `_loadGen`, so a
        // mismatch after the await means a newer load has taken over.
        var gen = ++_loadGen;
        _lblStatus.ForeColor = Color.FromArgb(90, 100, 115);
        _lblStatus.Text = "찾는 중...";
        // The grid is emptied before the query, so it stays blank while the service call is
        // running.
        _grid.Rows.Clear();

        List<CrmCustomer> rows;
        try { rows = await _svc.GetComeBackCustomersAsync(_scopeAgency, Months, _chkPhoneOnly.Checked, 500); }
        catch (Exception ex)
        {
            if (IsDisposed || gen != _loadGen) return;
            _lblStatus.Text = "찾지 못했습니다: " + ex.Message;
            _log($"[다시 오실 손님] 조회 실패: {ex.Message}");
            return;
        }
        // Drops the result if the form was closed or a newer load started during the await, so a
        // slow query cannot overwrite newer rows.
        if (IsDisposed || gen != _loadGen) return;
        _rows = rows;

        _grid.SuspendLayout();
        foreach (var r in _rows)
        {
            var ago = AgoText(r.CuDate);
            // Joins the navi maker and model, leaving out blank parts; when both are blank, the
            // flattened memo is shown instead.
            var navi = string.Join(" ", new[] { r.CuNaviCom, r.CuNaviModel }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (navi.Length == 0) navi = OneLine(r.CuMemo);

            // The visit column shows a count such as "3회" only for values above 1, and those rows
            // are drawn in blue.
            var i = _grid.Rows.Add(r.CuName, r.CuPhone, r.CuDate, ago, r.CuCarKind, navi,
                                   r.OrderType > 1 ? $"{r.OrderType}회" : "");
            if (r.OrderType > 1) _grid.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(0, 90, 160);
        }
        _grid.ResumeLayout();

        // A phone counts as usable when it has at least 10 characters, the same test `CopyPhones`
        // applies.
        var withPhone = _rows.Count(r => (r.CuPhone ?? "").Length >= 10);
        var repeat    = _rows.Count(r => r.OrderType > 1);
        // The 500-row note appears when the count reaches the limit passed to
        // `GetComeBackCustomersAsync` above.
        _lblStatus.Text = _rows.Count == 0
            ? $"{SpanText} 넘게 안 오신 분이 없습니다."
            : $"{_rows.Count:N0}명 · 전화 있는 분 {withPhone:N0}명 · 두 번 이상 오신 분 {repeat:N0}명"
              + (_rows.Count >= 500 ? "  (오래된 순 500명까지)" : "");
        _log($"[다시 오실 손님] {SpanText} 넘음 {_rows.Count:N0}명");
    }

    /// <summary>마지막 방문이 오늘로부터 얼마나 지났나(개월 / 년).</summary>
    private static string AgoText(string yyyyMMdd)
    {
        // Returns an empty string when the text does not parse. Otherwise it divides elapsed days
        // by 30.4 and truncates: 400 days gives 13 months, shown as "1년 1개월", and 730 days gives
        // 24 months, shown as "2년".
        if (!DateTime.TryParse(yyyyMMdd, out var d)) return "";
        var months = (int)((DateTime.Today - d.Date).TotalDays / 30.4);
        return months < 12 ? $"{months}개월"
             : months % 12 == 0 ? $"{months / 12}년"
             : $"{months / 12}년 {months % 12}개월";
    }

    private static string OneLine(string? s) => (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

    private void CopyPhones()
    {
        // Keeps numbers of 10 or more characters, removes duplicates and puts one number per line
        // on the clipboard.
        var phones = _rows.Select(r => r.CuPhone).Where(p => (p ?? "").Length >= 10).Distinct().ToList();
        if (phones.Count == 0) { _lblStatus.Text = "복사할 전화번호가 없습니다."; return; }
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, phones));
            _lblStatus.ForeColor = UiStyle.Accent;
            _lblStatus.Text = $"전화번호 {phones.Count:N0}개를 복사했습니다. 원하는 곳에 붙여 넣으세요.";
        }
        catch (Exception ex) { _lblStatus.Text = "복사하지 못했습니다: " + ex.Message; }
    }

    private void ExportCsv()
    {
        if (_rows.Count == 0) { _lblStatus.Text = "내보낼 것이 없습니다."; return; }
        using var sfd = new SaveFileDialog
        {
            Title       = "다시 오실 손님 목록 저장",
            Filter      = "엑셀에서 열리는 CSV|*.csv",
            FileName    = $"다시오실손님_{SpanText}_{DateTime.Now:yyyyMMdd}.csv",
        };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            // Unlike the grid, the navi column here has no memo fallback, the memo gets its own
            // last column, and the visit count is written as a plain number, 0 and 1 included.
            sb.AppendLine("고객명,전화,마지막 방문,지난 기간,차종,달아 드린 것,방문횟수,설치내역");
            foreach (var r in _rows)
                sb.AppendLine(string.Join(",", Csv(r.CuName), Csv(r.CuPhone), Csv(r.CuDate), Csv(AgoText(r.CuDate)),
                                         Csv(r.CuCarKind), Csv((r.CuNaviCom + " " + r.CuNaviModel).Trim()),
                                         Csv(r.OrderType.ToString()), Csv(OneLine(r.CuMemo))));
            // Writes UTF-8 with a byte-order mark so the Korean text is decoded correctly when the
            // file is opened in Excel.
            File.WriteAllText(sfd.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));

            _lblStatus.ForeColor = UiStyle.Accent;
            _lblStatus.Text = $"{_rows.Count:N0}명을 저장했습니다.";
            // Opens the saved file with its associated program; a failure to launch is ignored
            // because the file is already saved.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true }); } catch { /* */ }
        }
        catch (Exception ex) { _lblStatus.Text = "저장하지 못했습니다: " + ex.Message; }
    }

    private static string Csv(string? s)
    {
        // Flattens line breaks first, so only commas and quotes can trigger quoting; for example,
        // a"b,c becomes "a""b,c".
        s = OneLine(s);
        return s.Contains(',') || s.Contains('"') ? $"\"{s.Replace("\"", "\"\"")}\"" : s;
    }
}
