/*
 * Shows the recent event log rows for one branch in a resizable window, with a text view of the
 * selected row and a copy-to-clipboard action. LoadAsync fetches up to 800 rows from
 * BranchEventService for the chosen period and kind, and stores them in _rows. Fill, ShowDetail
 * and CopyAll each apply the same failures-only filter to _rows, so list indexes line up with the
 * filtered rows. Changing the period, the kind or pressing refresh fetches again. Ticking the
 * checkbox only refilters the rows already loaded. The first fetch waits for the Shown event.
 */
using System.Text;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>그 지점 PC 가 올려 둔 최근 로그를 보여 준다.</summary>
internal sealed class BranchLogDialog : Form
{
    readonly string _branchId;
    readonly string _branchName;
    int S(int v) => (int)(v * this.CurrentDpi / 96f);

    readonly ListBox _list = new();
    readonly TextBox _detail = new();
    readonly ComboBox _days = new();
    readonly ComboBox _kind = new();
    readonly CheckBox _onlyBad = new();
    readonly Label _count = new();
    /// <summary>
    /// Last fetched rows, unfiltered; the failures-only view is derived from this on demand.
    /// </summary>
    List<BranchEventService.EventRow> _rows = new();

    public BranchLogDialog(string branchName, string branchId)
    {
        _branchId = branchId;
        _branchName = branchName;

        Text = "최근 로그";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = true;
        MinimizeBox = false;
        BackColor = Color.White;
        ClientSize = new Size(S(1180), S(680));
        MinimumSize = new Size(S(820), S(480));

        int top = UiStyle.AddCardBand(this, "🧾", "최근 로그", UiStyle.Accent) + S(12);

        Controls.Add(new Label { Text = $"{branchName}  ({branchId})", Location = new Point(S(20), top), AutoSize = true,
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, BackColor = Color.White });
        top += S(28);

        Controls.Add(new Label { Text = "기간", Location = new Point(S(20), top + S(7)), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.White });
        _days.Location = new Point(S(54), top + S(3)); _days.Size = new Size(S(96), S(26));
        _days.DropDownStyle = ComboBoxStyle.DropDownList; _days.Font = new Font("맑은 고딕", 9.5f);
        // The index is set before the handler is attached, so building the form does not start a
        // fetch.
        _days.Items.AddRange(new object[] { "오늘", "3일", "7일", "30일" }); _days.SelectedIndex = 0;
        _days.SelectedIndexChanged += async (_, _) => await LoadAsync();
        Controls.Add(_days);

        Controls.Add(new Label { Text = "갈래", Location = new Point(S(166), top + S(7)), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.White });
        _kind.Location = new Point(S(200), top + S(3)); _kind.Size = new Size(S(210), S(26));
        _kind.DropDownStyle = ComboBoxStyle.DropDownList; _kind.Font = new Font("맑은 고딕", 9.5f);
        // Each entry is the raw kind, a space, then a description; LoadAsync keeps only the text
        // before the first space.
        _kind.Items.AddRange(new[] { "전체", "install (설치 시작)", "vendor_launch (업데이터 띄움)", "vendor_login (제조사 로그인)",
            "card_detect (카드 인식)", "card_unknown (못 알아본 카드)", "card_speed (리더기·속도)", "upgrade_voice (완료 안내)",
            "update (앱 업데이트)", "login (로그인)", "crash (깨짐)" });
        _kind.SelectedIndex = 0;
        _kind.SelectedIndexChanged += async (_, _) => await LoadAsync();
        Controls.Add(_kind);

        _onlyBad.Text = "실패한 것만"; _onlyBad.Location = new Point(S(428), top + S(5)); _onlyBad.AutoSize = true;
        _onlyBad.Font = new Font("맑은 고딕", 9.5f); _onlyBad.BackColor = Color.White;
        // Refilters the cached rows without calling the service again.
        _onlyBad.CheckedChanged += (_, _) => Fill();
        Controls.Add(_onlyBad);

        var refresh = UiStyle.MakeSoftButton("↻  새로고침", new Point(S(542), top), new Size(S(110), S(30)));
        refresh.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        refresh.Click += async (_, _) => await LoadAsync();
        Controls.Add(refresh);

        var copy = UiStyle.MakeSoftButton("📋  복사", new Point(S(660), top), new Size(S(96), S(30)));
        copy.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        copy.Click += (_, _) => CopyAll();
        Controls.Add(copy);

        _count.Location = new Point(S(770), top + S(7)); _count.AutoSize = true;
        _count.Font = new Font("맑은 고딕", 9.5f); _count.ForeColor = Color.FromArgb(110, 120, 135); _count.BackColor = Color.White;
        Controls.Add(_count);

        top += S(38);
        _list.Location = new Point(S(20), top);
        _list.Font = new Font("Consolas", 9.5f);
        _list.BorderStyle = BorderStyle.FixedSingle;
        _list.HorizontalScrollbar = true;
        _list.SelectedIndexChanged += (_, _) => ShowDetail();
        Controls.Add(_list);

        _detail.Location = new Point(S(20), top);
        _detail.Multiline = true; _detail.ReadOnly = true; _detail.ScrollBars = ScrollBars.Vertical;
        _detail.Font = new Font("맑은 고딕", 9.5f);
        _detail.BackColor = Color.FromArgb(248, 250, 253); _detail.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(_detail);

        var close = UiStyle.MakeCardButton("닫 기", Point.Empty, new Size(S(120), S(40)), UiStyle.Accent);
        close.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        close.Click += (_, _) => Close();
        Controls.Add(close);
        AcceptButton = close; CancelButton = close;

        // Recomputes the list, detail and button bounds from the client size and the final value
        // of top. At 96 DPI and width 1180, listW = (1180 - 40) * 0.70 = 798, the detail box
        // starts at x = 828 and is 332 wide. Height never goes below S(120).
        void Layout()
        {
            int bottom = ClientSize.Height - top - S(62);
            if (bottom < S(120)) bottom = S(120);
            int listW = (int)((ClientSize.Width - S(40)) * 0.70);
            _list.Size = new Size(listW, bottom);
            _detail.Location = new Point(S(20) + listW + S(10), top);
            _detail.Size = new Size(ClientSize.Width - listW - S(40) - S(10), bottom);
            close.Location = new Point(ClientSize.Width - S(140), ClientSize.Height - S(52));
        }
        Layout();
        Resize += (_, _) => Layout();

        // The first fetch waits until the form is visible, so the "reading" text can be seen.
        Shown += async (_, _) => await LoadAsync();
    }

    async Task LoadAsync()
    {
        // Index 0 ("today") and any unexpected index map to one day.
        int days = _days.SelectedIndex switch { 1 => 3, 2 => 7, 3 => 30, _ => 1 };
        // The "all" entry becomes an empty kind, which is passed to the service as null.
        string kind = _kind.SelectedIndex <= 0 ? "" : _kind.SelectedItem?.ToString() ?? "";
        // 콤보의 "갈래 (설명)"에서 앞의 갈래만 받는다.
        int sp = kind.IndexOf(' ');
        // For example, "install (설치 시작)" has its first space at index 7 and becomes "install".
        if (sp > 0) kind = kind.Substring(0, sp);

        _count.Text = "읽는 중…";
        try
        {
            // 800 is the row limit passed to the service; the branch id narrows the rows to this
            // branch.
            _rows = await new BranchEventService().RecentAsync(
                kind.Length > 0 ? kind : null, _branchId, days, 800);
        }
        catch (Exception ex)
        {
            _count.Text = "읽지 못했습니다";
            _detail.Text = "로그를 읽지 못했습니다.\r\n\r\n" + ex.Message;
            // On failure _rows keeps its previous contents and the list is not refilled, so old
            // lines stay visible under the error text.
            return;
        }
        Fill();
    }

    void Fill()
    {
        var src = _onlyBad.Checked ? _rows.Where(r => !r.Ok).ToList() : _rows;

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var r in src)
        {
            // Two spaces for successes keep the kind column aligned with the two-character failure
            // mark.
            string mark = r.Ok ? "  " : "✖ ";
            // Kind is left-padded to 15 characters; target and detail are flattened and shortened
            // so each entry fits on one list line.
            string line = $"{r.At:MM-dd HH:mm:ss} {mark}{r.Kind,-15} {Cut(r.Target, 30)} | {Cut(r.Detail, 70)}";
            _list.Items.Add(line);
        }
        _list.EndUpdate();

        _count.Text = $"{src.Count}줄" + (_onlyBad.Checked ? $" (전체 {_rows.Count}줄 중 실패만)" : "");
        // Selecting index 0 raises SelectedIndexChanged, so ShowDetail fills the text box.
        if (src.Count > 0) _list.SelectedIndex = 0;
        else _detail.Text = "그 기간에 남은 줄이 없습니다.";
    }

    static string Cut(string s, int n)
    {
        // A null string becomes empty. Line breaks become spaces so a value cannot span list
        // lines.
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
        // For example, a 35-character target with n = 30 becomes its first 30 characters plus "…".
        return s.Length > n ? s.Substring(0, n) + "…" : s;
    }

    void ShowDetail()
    {
        // Rebuilds the same filtered list as Fill so the selected index refers to the same row.
        var src = _onlyBad.Checked ? _rows.Where(r => !r.Ok).ToList() : _rows;
        int i = _list.SelectedIndex;
        if (i < 0 || i >= src.Count) { _detail.Text = ""; return; }
        var r = src[i];
        _detail.Text =
            $"때      {r.At:yyyy-MM-dd HH:mm:ss}\r\n" +
            $"갈래    {r.Kind}\r\n" +
            $"결과    {(r.Ok ? "정상" : "실패(ok=0)")}\r\n" +
            $"판      {(r.AppVer.Length > 0 ? "v" + r.AppVer : "(없음)")}\r\n" +
            $"PC      {(r.PcGuid.Length >= 8 ? r.PcGuid.Substring(0, 8) : r.PcGuid)}" +
            (r.Inferred ? "   ※ 로그인 전 기록을 PC 로 주인을 되찾은 줄" : "") +
            $"\r\n대상    {r.Target}\r\n\r\n내용\r\n{r.Detail}";
    }

    void CopyAll()
    {
        // Copies exactly what the list shows, using the same filter, with a header naming the
        // branch and the line count.
        var src = _onlyBad.Checked ? _rows.Where(r => !r.Ok).ToList() : _rows;
        var sb = new StringBuilder();
        sb.AppendLine($"[{_branchName} ({_branchId})] 최근 로그 {src.Count}줄");
        foreach (var r in src)
            sb.AppendLine($"{r.At:MM-dd HH:mm:ss} {(r.Ok ? "" : "[실패] ")}{r.Kind} | {r.Target} | {r.Detail}");
        // A clipboard failure is swallowed, and the count label changes only when the copy
        // succeeds.
        try { Clipboard.SetText(sb.ToString()); _count.Text = $"{src.Count}줄 복사했습니다"; }
        catch { }
    }
}
