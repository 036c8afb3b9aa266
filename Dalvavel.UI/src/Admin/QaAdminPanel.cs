/*
 * Builds an admin screen for one-to-one inquiries: a search box, filter checkbox and status label
 * on top, a button row, read-only original text, an editable answer box, and a grid that fills the
 * rest. LoadAsync fetches rows from AdminMiscService, fills the grid and stores each inquiry in
 * its row's Tag. Current, ShowSelected, the save, state and delete actions and the branch-opening
 * click and menu all read that Tag. A generation counter discards results from loads that a newer
 * load has overtaken. Typing reloads only after a 250 ms pause, and those typing-driven loads
 * report failures only in the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
/// 1:1 문의(UserQaLogInfo) 관리 화면입니다. 목록을 찾아보고, 원문을 읽고,
/// 답변을 남기거나 상태를 바꾸고, 고른 문의를 지울 수 있습니다.
/// </summary>
public sealed class QaAdminPanel : Panel
{
    /// <summary>
    /// Supplies the inquiry list, answer saving, state changes and deletes; its IsScoped flag hides
    /// deleting and the branch menu.
    /// </summary>
    private readonly AdminMiscService _svc;

    /// <summary>이걸 쓰는 화면의 DPI 배율을 반영한 px.</summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);
    /// <summary>
    /// Used only when the mail checkbox is ticked at save time.
    /// </summary>
    private readonly FormMailService _mail = new();

    private readonly TextBox _txtSearch = new();
    private readonly CheckBox _chkOpen = new();
    private readonly Label _lblStatus = new();
    private readonly DataGridView _grid = new();
    private readonly TextBox _txtMemo = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("맑은 고딕", 10F) };
    private readonly Label _lblWho = new() { AutoSize = true, Font = new Font("맑은 고딕", 10F, FontStyle.Bold), ForeColor = UiStyle.TitleNavy };
    /// <summary>
    /// 원문과 답을 위아래로 따로 둡니다. 원문은 읽기 전용, 답은 담당자가 고쳐 저장합니다.
    /// </summary>
    private Panel _memoCard;
    private Panel _answerCard;
    private readonly ComboBox _cmbState = new() { Font = new Font("맑은 고딕", 10F), DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _txtAnswer = new()
    {
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        Font = new Font("맑은 고딕", 10F),
        PlaceholderText = "매장에 보일 답변을 적어 주세요. 저장하면 상태가 '완료'로 바뀝니다."
    };
    private readonly CheckBox _chkMail = new() { Text = "메일로도 보내기", Font = new Font("맑은 고딕", 10F), AutoSize = true, Checked = false };
    private readonly Label _lblAnswer = new() { Text = "답변", AutoSize = true, Font = new Font("맑은 고딕", 10F, FontStyle.Bold), ForeColor = UiStyle.TitleNavy };

    /// <summary>
    /// Assigned in the constructor and positioned by LayoutParts; only visible buttons take a slot
    /// in the row.
    /// </summary>
    private readonly Button _btnState;
    private readonly Button _btnDelete;
    private readonly Button _btnRefresh;
    private readonly Button _btnAnswer;

    /// <summary>
    /// Passed to SaveQaAnswerAsync as the answerer and written into the notify log entry.
    /// </summary>
    private readonly string _myId;
    /// <summary>
    /// Each LoadAsync takes the next number; a call whose number is no longer current drops its
    /// result and any error.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Replaced on each successful load; CellClick compares clicked row indexes against its count.
    /// </summary>
    private List<AdminMiscService.QaRow> _rows = new();

    // 찾기 상자를 바꾸는 동안 매번 조회하지 않고 멈춘 뒤에 한 번만 합니다.
    private readonly System.Windows.Forms.Timer _typeTimer = new() { Interval = 250 };

    /// <summary>지점 관리에서 해당 지점을 엽니다(지점 아이디, 지점명).</summary>
    public Func<string, string, Task>? OpenBranchRequested { get; set; }

    /// <param name="myId">답변을 남긴 사람으로 적히는 표시입니다.</param>
    public QaAdminPanel(AdminMiscService svc, string myId = "")
    {
        _svc = svc;
        _myId = myId;
        BackColor = Color.White;

        _txtSearch.Font = new Font("맑은 고딕", 10.5F);
        _txtSearch.PlaceholderText = "지점명 · 아이디 · 연락처 · 내용";
        // Each keystroke restarts the 250 ms timer, so a load fires only once typing pauses.
        _txtSearch.TextChanged += (_, __) => { _typeTimer.Stop(); _typeTimer.Start(); };
        // Enter loads immediately and stops the timer so the pending debounced load does not run a
        // second time.
        _txtSearch.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _typeTimer.Stop(); await LoadAsync(); } };
        Controls.Add(UiStyle.RoundField(_txtSearch, new Point(S(4), S(6)), new Size(S(300), S(34)), "🔍"));

        _chkOpen.Text = "옛 기록 감추기 (2018~2019 웹 폼)";
        _chkOpen.Checked = true;
        _chkOpen.Location = new Point(S(320), S(14));
        _chkOpen.AutoSize = true;
        _chkOpen.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
        _chkOpen.ForeColor = UiStyle.TitleNavy;
        // Toggling the filter reloads at once and also changes the status text shown after the
        // load.
        _chkOpen.CheckedChanged += async (_, __) => await LoadAsync();
        Controls.Add(_chkOpen);

        _lblStatus.Location = new Point(S(560), S(14));
        _lblStatus.AutoSize = true;
        _lblStatus.Font = new Font("맑은 고딕", 9.5F);
        _lblStatus.ForeColor = Color.FromArgb(110, 120, 135);
        Controls.Add(_lblStatus);

        _grid.Location = new Point(S(4), S(48));
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.ReadOnly = true;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        _grid.Font = new Font("맑은 고딕", 9.5F);
        UiStyle.StyleGrid(_grid, S(28));
        _grid.Columns.Add("agency", "소속");
        _grid.Columns.Add("kind", "종류");
        _grid.Columns.Add("state", "상태");
        _grid.Columns.Add("date", "일시");
        _grid.Columns.Add("name", "지점명");
        _grid.Columns.Add("id", "아이디");
        _grid.Columns.Add("phone", "연락처");
        _grid.Columns.Add("email", "이메일");
        _grid.Columns.Add("memo", "내용");
        _grid.Columns["agency"].Width = S(80);
        _grid.Columns["kind"].Width = S(150);
        _grid.Columns["state"].Width = S(70);
        _grid.Columns["date"].Width = S(140);
        _grid.Columns["name"].Width = S(170);
        _grid.Columns["id"].Width = S(110);
        _grid.Columns["phone"].Width = S(120);
        _grid.Columns["email"].Width = S(180);
        _grid.Columns["memo"].Width = S(420);
        _grid.Columns["memo"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.Columns["memo"].DefaultCellStyle.Padding = new Padding(S(10), S(7), S(10), S(7));
        _grid.Columns["memo"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        _grid.RowTemplate.Height = S(52);
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        // Refreshes the text boxes, state combo and button states from the current row.
        _grid.SelectionChanged += (_, __) => ShowSelected();
        // 사용정지·해지 요청의 종류 칸을 누르면 지점 관리로 넘어갑니다. 그 칸 위에서는 손가락 모양을 씁니다.
        _grid.CellClick += async (_, e) =>
        {
            // The clicked row's Tag holds its inquiry, so the order of grid rows does not matter.
            if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;
            // Only the kind column acts as a link; other cells just select the row.
            if (_grid.Columns[e.ColumnIndex].Name != "kind") return;
            if (_grid.Rows[e.RowIndex].Tag is not AdminMiscService.QaRow row) return;
            // Nothing happens unless the category counts as a stop request and a handler is
            // attached.
            if (!AdminMiscService.IsStopRequest(row.Category) || OpenBranchRequested == null) return;
            await OpenBranchRequested(row.BranchId, row.BranchName);
        };
        _grid.CellMouseEnter += (_, e) =>
        {
            // Header cells and the row-header column have negative indexes and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // Shows the hand cursor only on the cells that CellClick would act on.
            bool link = _grid.Columns[e.ColumnIndex].Name == "kind"
                && _grid.Rows[e.RowIndex].Tag is AdminMiscService.QaRow q
                && AdminMiscService.IsStopRequest(q.Category);
            _grid.Cursor = link ? Cursors.Hand : Cursors.Default;
        };

        // 오른쪽 메뉴로 지점 관리에서 해당 지점을 엽니다.
        var menu = new ContextMenuStrip { Font = new Font("맑은 고딕", 10F) };
        // 격자는 오른쪽 단추로 고르임을 바꾸지 않으니, 누른 줄을 직접 고릅니다.
        _grid.MouseDown += (_, e) =>
        {
            // Selects the right-clicked row and makes its name cell current, so Current and the
            // context menu refer to that row.
            if (e.Button != MouseButtons.Right) return;
            var hit = _grid.HitTest(e.X, e.Y);
            if (hit.RowIndex < 0) return;
            _grid.ClearSelection();
            _grid.Rows[hit.RowIndex].Selected = true;
            _grid.CurrentCell = _grid.Rows[hit.RowIndex].Cells["name"];
        };
        menu.Opening += (_, e) =>
        {
            // Rebuilt each time, so the single item captures whichever row is current when the
            // menu opens.
            menu.Items.Clear();
            var row = Current;
            // Cancels the menu for scoped users, with no handler, with no current row, or when the
            // inquiry has neither branch id nor branch name.
            if (_svc.IsScoped || OpenBranchRequested == null || row == null
                || (row.BranchId.Length == 0 && row.BranchName.Length == 0))
            { e.Cancel = true; return; }
            var item = new ToolStripMenuItem("↗  지점 관리에서 열기");
            item.Click += async (_, __) => await OpenBranchRequested(row.BranchId, row.BranchName);
            menu.Items.Add(item);
        };
        _grid.ContextMenuStrip = menu;
        Controls.Add(_grid);

        Controls.Add(_lblWho);
        _memoCard = UiStyle.RoundField(_txtMemo, new Point(S(4), 0), new Size(S(800), S(120)));
        Controls.Add(_memoCard);
        _lblAnswer.Text = "답변";
        Controls.Add(_lblAnswer);
        _answerCard = UiStyle.RoundField(_txtAnswer, new Point(S(4), 0), new Size(S(800), S(120)));
        _txtAnswer.TextChanged += (_, __) => UpdateButtons();
        Controls.Add(_answerCard);

        _cmbState.Font = new Font("맑은 고딕", 10F);
        _cmbState.DropDownStyle = ComboBoxStyle.DropDownList;
        // The combo holds AdminMiscService.QaStates in order, so ShowSelected can select by the
        // array index of a row's state.
        _cmbState.Items.AddRange(AdminMiscService.QaStates.Cast<object>().ToArray());
        _cmbState.SelectedIndex = 0;
        Controls.Add(UiStyle.RoundField(_cmbState, new Point(S(4), 0), new Size(S(120), S(46))));

        _btnAnswer = UiStyle.MakeCardButton("💬  답변 저장", new Point(S(4), 0), new Size(S(160), S(46)), UiStyle.Accent);
        _btnAnswer.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnAnswer.Click += async (_, __) => await SaveAnswerAsync();
        Controls.Add(_btnAnswer);

        _chkMail.Text = "메일로도 보내기";
        _chkMail.Font = new Font("맑은 고딕", 10F);
        _chkMail.AutoSize = true;
        _chkMail.Checked = false;
        Controls.Add(_chkMail);

        _btnState = UiStyle.MakeSoftButton("상태 바꾸기", new Point(S(4), 0), new Size(S(150), S(46)));
        _btnState.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnState.Click += async (_, __) => await ChangeStateAsync();
        Controls.Add(_btnState);

        _btnRefresh = UiStyle.MakeSoftButton("🔄  새로고침", new Point(S(4), 0), new Size(S(140), S(46)));
        _btnRefresh.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnRefresh.Click += async (_, __) => await LoadAsync();
        Controls.Add(_btnRefresh);

        // 고른 줄을 한꺼번에 지웁니다. 본사(IsScoped=false)에서만 보입니다.
        _btnDelete = UiStyle.MakeSoftButton("🗑  선택 삭제", new Point(S(4), 0), new Size(S(160), S(46)));
        _btnDelete.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        _btnDelete.Click += async (_, __) => await DeleteSelectedAsync();
        // Scoped users never see the delete button, and LayoutParts leaves no gap for it.
        _btnDelete.Visible = !_svc.IsScoped;
        Controls.Add(_btnDelete);

        // Tick runs the typing-driven load with live set, so a failure does not pop up a notice.
        _typeTimer.Tick += async (_, __) => { _typeTimer.Stop(); await LoadAsync(live: true); };
        Disposed += (_, __) => _typeTimer.Dispose();
        Resize += (_, __) => LayoutParts();
        LayoutParts();
        UpdateButtons();
        // The first load waits until the control's handle exists.
        HandleCreated += async (_, __) => await LoadAsync();
    }

    /// <summary>
    /// 단추줄·원문·답변·목록을 지금 보이는 창 크기에 맞춰 배치합니다.
    /// 목록은 남은 높이를 채우며, 최솟값은 100입니다.
    /// </summary>
    private void LayoutParts()
    {
        // Skips layout while the panel has no height yet.
        if (ClientSize.Height <= 0) return;
        int w = ClientSize.Width - S(8);
        int top = S(48);
        int rowH = S(54);

        // 보이는 단추만 왼쪽부터 차례로 놓고, 메일 체크는 마지막 단추 뒤에 둡니다.
        int x = S(4);
        // The combo is placed through its Parent, the rounded wrapper RoundField created around
        // it.
        Control[] buttons = { _btnAnswer, _cmbState.Parent!, _btnState, _btnRefresh, _btnDelete };
        foreach (var b in buttons)
        {
            if (!b.Visible) continue;
            b.Left = x;
            b.Top = top;
            x += b.Width + S(8);
            // Moved after every visible button, so it ends up just right of the last one.
            _chkMail.Left = x + S(4);
            _chkMail.Top = top + (S(46) - _chkMail.Height) / 2;
        }

        // At 96 DPI: top 48, info label at 102, memo card 124 to 228, answer label at 238, answer
        // card 260 to 364, grid at 374. A 600 px tall panel gives the grid 220.
        int cardH = S(104);
        int y = top + rowH;
        _lblWho.Location = new Point(S(6), y);
        _memoCard.SetBounds(S(4), y + S(22), w, cardH);
        y += S(22) + cardH + S(10);
        _lblAnswer.Location = new Point(S(6), y);
        _answerCard.SetBounds(S(4), y + S(22), w, cardH);
        y += S(22) + cardH + S(10);
        _grid.Location = new Point(S(4), y);
        // The grid is kept at least S(100) high even if that overflows the panel.
        _grid.Size = new Size(w, Math.Max(S(100), ClientSize.Height - y - S(6)));
    }

    /// <summary>
    /// Null when there is no current row or its Tag holds no inquiry.
    /// </summary>
    private AdminMiscService.QaRow? Current => _grid.CurrentRow?.Tag as AdminMiscService.QaRow;

    private void UpdateButtons()
    {
        // Answer and state actions depend on the current row, while delete depends on how many
        // rows are selected.
        _btnState.Enabled = Current != null;
        _btnAnswer.Enabled = Current != null;
        var n = _grid.SelectedRows.Count;
        _btnDelete.Enabled = n > 0;
        // Three selected rows show the count in brackets; one row shows the plain label.
        _btnDelete.Text = n > 1 ? $"🗑  선택 삭제 ({n})" : "🗑  선택 삭제";
    }

    private void ShowSelected()
    {
        var q = Current;
        if (q == null)
        {
            _lblWho.Text = "";
            _txtMemo.Text = "";
            _txtAnswer.Text = "";
            _lblAnswer.Text = "답변";
        }
        else
        {
            // 안내 줄: 소속 · 구분, 상태, 지점명(아이디), 연락처, 이메일, 일시.
            var cat = q.Category.Length > 0 ? q.Category : "기타문의";
            // An inquiry with no branch id but a category is marked as sent before login; an empty
            // category shows the default label without that note.
            if (q.BranchId.Length == 0 && q.Category.Length > 0) cat += " · 로그인 전(본인 확인 안 됨)";
            // Only agencies other than the one excluded code get an agency prefix.
            if (q.Agency.Length > 0 && !q.Agency.Equals("navi", StringComparison.OrdinalIgnoreCase)) cat = $"{q.Agency} 대리점 · {cat}";
            _lblWho.Text = $"[{cat}] [{q.State}]  {q.BranchName} ({q.Id})   {q.CellPhone}   {q.Email}   {q.Date}";
            _txtMemo.Text = q.Memo;
            _txtAnswer.Text = q.Answer;
            // The header says the inquiry is unanswered when AnswerAt is empty; otherwise it shows
            // who answered and when, and whether or when the branch read it.
            _lblAnswer.Text = q.AnswerAt.Length == 0
                ? "답변  (아직 답하지 않았습니다)"
                : q.ReadAt.Length > 0
                    ? $"답변  ({q.AnswerAt} · {q.AnswerBy})   ✅ 매장이 {q.ReadAt} 에 읽음"
                    : $"답변  ({q.AnswerAt} · {q.AnswerBy})   ⏳ 아직 안 읽음";
            // An unknown state leaves the combo on its previous selection.
            var i = Array.IndexOf(AdminMiscService.QaStates, q.State);
            if (i >= 0) _cmbState.SelectedIndex = i;
        }
        UpdateButtons();
    }

    private async Task LoadAsync(bool live = false)
    {
        // Capture this call's generation before awaiting, so the check after the await can tell
        // whether another load started meanwhile.
        var mine = ++_generation;
        _lblStatus.Text = "조회 중...";
        try
        {
            // 찾는 글이 없으면 300건까지만 가져옵니다.
            bool scanOld = _txtSearch.Text.Trim().Length > 0;
            // A non-empty search passes 0 as the limit instead of 300; the filter checkbox is
            // passed through unchanged.
            var rows = await _svc.ListQaAsync(_txtSearch.Text, _chkOpen.Checked, scanOld ? 0 : 300);
            // A stale result is dropped, and so is the final ShowSelected call.
            if (mine != _generation) return;
            _rows = rows;
            _grid.Rows.Clear();
            foreach (var q in _rows)
            {
                // 내용은 한 줄짜리 칸이라 줄바꿈을 공백으로 바꿔 둡니다.
                var memoLine = q.Memo.Replace("\r", " ").Replace("\n", " ");
                var catCell = q.Category.Length > 0 ? q.Category : "기타문의";
                if (q.BranchId.Length == 0 && q.Category.Length > 0) catCell += " (로그인전)";
                // navi 는 표기하지 않고, 그 밖의 대리점만 소속에 적습니다.
                var agencyCell = q.Agency.Length > 0 && !q.Agency.Equals("navi", StringComparison.OrdinalIgnoreCase) ? q.Agency : "";
                var idx = _grid.Rows.Add(agencyCell, catCell, q.State, q.Date, q.BranchName, q.Id,
                    q.CellPhone.Length > 0 ? q.CellPhone : q.Phone, q.Email, memoLine);
                // The Tag is the only link from a grid row back to its inquiry.
                _grid.Rows[idx].Tag = q;
                // 소속이 따로 있으면 보라색 굵은 글씨로 구분합니다.
                if (agencyCell.Length > 0)
                {
                    var ac = _grid.Rows[idx].Cells["agency"];
                    ac.Style.ForeColor = Color.FromArgb(120, 60, 170);
                    ac.Style.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
                }
                // Any state other than the completed one is drawn in the warning colour.
                if (q.State != "완료") _grid.Rows[idx].Cells["state"].Style.ForeColor = UiStyle.Warning;
                if (AdminMiscService.IsStopRequest(q.Category))
                {
                    // 사용정지·해지 요청은 글자색으로 돋보이게 합니다.
                    var k = _grid.Rows[idx].Cells["kind"];
                    // A completed stop request turns grey; an open one is red for a termination
                    // request and the warning colour otherwise.
                    k.Style.ForeColor = q.State == "완료" ? Color.FromArgb(120, 130, 145)
                        : q.Category == "해지요청" ? UiStyle.Danger : UiStyle.Warning;
                    k.Style.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
                    k.ToolTipText = "누르면 지점 관리로 넘어갑니다 (거기서 사용정지로 해지)";
                }
            }
            // Nothing stays selected after a reload, which also sets the delete button's count
            // back to zero.
            _grid.ClearSelection();
            _lblStatus.Text = $"{_rows.Count:N0}건" + (_chkOpen.Checked ? "  — 옛 기록(2018~2019)은 감춘 상태입니다" : "  — 2018~2019 옛 웹 폼 기록이 섞여 있습니다(연락처 칸에 주소, 이메일 칸에 사업자번호)");
        }
        catch (Exception ex)
        {
            // An error from a superseded load is ignored.
            if (mine != _generation) return;
            _lblStatus.Text = "조회 실패";
            // 입력 중의 조회(live)는 상태줄에만 알리고 팝업을 띄우지 않습니다.
            if (!live) UiStyle.ShowNotice(FindForm(), "❗", "조회 실패", ex.Message, UiStyle.Danger);
        }
        // Runs after both a successful and a failed load, so the detail area follows whatever row
        // the grid now reports as current.
        ShowSelected();
    }

    private async Task SaveAnswerAsync()
    {
        // The inquiry is read once, so the confirmation, save, mail and notice all refer to the
        // same row.
        var q = Current;
        if (q == null) return;
        var text = _txtAnswer.Text.Trim();
        if (text.Length == 0)
        {
            UiStyle.ShowNotice(FindForm(), "⚠️", "답변 저장", "매장에 보일 답변을 먼저 적어 주세요.", UiStyle.Warning);
            _txtAnswer.Focus();
            return;
        }

        // A non-empty AnswerAt marks an earlier answer, which triggers the overwrite confirmation.
        if (q.AnswerAt.Length > 0)
        {
            // 이미 답한 문의는 다시 저장할지 묻습니다.
            if (!UiStyle.ShowConfirm(FindForm(), "💬  답변 고치기", UiStyle.Accent,
                $"{q.BranchName} 의 답변을 다시 저장합니다.\n\n읽음 표시가 지워집니다."
                + (_chkMail.Checked ? "\n매장에 메일이 다시 갑니다." : "\n메일은 나가지 않습니다."), "저장", UiStyle.Accent, "취  소"))
                return;
        }
        try
        {
            if (await _svc.SaveQaAnswerAsync(q.Inx, text, _myId))
            {
                // The mail is attempted only after the save succeeds, and NotifyAnswerAsync turns
                // send failures into the returned text.
                string mailResult = _chkMail.Checked ? await NotifyAnswerAsync(q, text) : "메일은 보내지 않았습니다 (보내려면 [메일로도 보내기] 를 체크하세요)";
                UiStyle.ShowNotice(FindForm(), "✅", "답변 저장", $"{q.BranchName} 에 답변을 남겼습니다.\n매장이 프로그램을 켜면 알림으로 보게 됩니다.\n\n{mailResult}", UiStyle.Success);
                // Reloading refreshes the answer time, answerer and read status shown for the row.
                await LoadAsync();
            }
            else UiStyle.ShowNotice(FindForm(), "❗", "실패", "답변을 저장하지 못했습니다.", UiStyle.Danger);
        }
        catch (Exception ex) { UiStyle.ShowNotice(FindForm(), "❗", "실패", ex.Message, UiStyle.Danger); }
    }

    /// <summary>
    /// 답변을 메일로도 보냅니다: 문의 날짜와 원문, [답변] 줄. 메일이 실패해도
    /// 답변은 저장된 뒤라 결과 문구만 돌려줍니다.
    /// </summary>
    private async Task<string> NotifyAnswerAsync(AdminMiscService.QaRow q, string answer)
    {
        var body =
            "[맵토리] 1:1 문의 답변입니다.\n\n" +
            "문의하신 날짜 : " + q.Date + "\n" +
            "──────────────────────────────\n" +
            q.Memo.Trim() + "\n" +
            "──────────────────────────────\n\n" +
            "[답변]\n" + answer.Trim() + "\n\n" +
            "맵토리 프로그램 상단 [1:1 문의] → [내 문의] 에서도 보실 수 있습니다.\n" +
            "더 궁금하신 점은 010-1234-5678 로 전화 주세요.";

        // Holds the success, failure or exception text that is both logged and returned.
        string how;
        try
        {
            // A false result from the mail service yields the failure text instead of an
            // exception.
            how = await _mail.SendNoticeMailAsync(q.Email, "맵토리 1:1 문의 답변", body)
                ? $"📧 메일로 답변을 보냈습니다 ({q.Email})"
                : "⚠️ 메일을 못 보냈습니다 (답변은 저장됐습니다)";
        }
        catch (Exception ex)
        {
            how = $"⚠️ 알림을 보내지 못했습니다: {ex.Message}";
        }
        // 실제 결과를 기록에도 남깁니다. 기록이 실패해도 답변 저장에는 영향이 없습니다.
        try { await new OtpAccountService().LogAsync("admin", _myId, "qa_notify", q.BranchName, how); }
        catch { }
        // The caller gets the same text that was logged, even when logging failed.
        return how;
    }

    private async Task ChangeStateAsync()
    {
        var q = Current;
        if (q == null) return;
        // Falls back to the first-stage label if the combo has no selection.
        var state = _cmbState.SelectedItem?.ToString() ?? "접수";
        try
        {
            // Reloads only when the service reports success.
            if (await _svc.SetQaStateAsync(q.Inx, state)) await LoadAsync();
            else UiStyle.ShowNotice(FindForm(), "❗", "실패", "상태를 바꾸지 못했습니다.", UiStyle.Danger);
        }
        catch (Exception ex) { UiStyle.ShowNotice(FindForm(), "❗", "실패", ex.Message, UiStyle.Danger); }
    }

    private async Task DeleteSelectedAsync()
    {
        // 고른 줄의 문의를 모아 지웁니다.
        var rows = new List<AdminMiscService.QaRow>();
        // Rows whose Tag is not an inquiry are skipped; if none remain, nothing is asked or
        // deleted.
        foreach (DataGridViewRow r in _grid.SelectedRows)
            if (r.Tag is AdminMiscService.QaRow sel) rows.Add(sel);
        if (rows.Count == 0) return;
        // Example: eight selected inquiries list the first five by date and branch, then a line
        // saying three more.
        var summary = string.Join("\n", rows.Take(5).Select(p => "  " + p.Date + "   " + p.BranchName));
        if (rows.Count > 5) summary += $"\n  … 외 {rows.Count - 5:N0}건";
        if (!UiStyle.ShowConfirm(FindForm(), "🗑  문의 삭제", UiStyle.Danger,
            $"고른 문의 {rows.Count:N0}건을 지웁니다. 되돌릴 수 없습니다.\n\n{summary}", "삭제", UiStyle.Danger, "취  소")) return;
        try
        {
            // The success notice shows the count the service returns, which need not equal the
            // number selected.
            int n = await _svc.DeleteQaAsync(rows.Select(p => p.Inx).ToList());
            UiStyle.ShowNotice(FindForm(), "✅", "삭제 완료", $"문의 {n:N0}건을 지웠습니다.", UiStyle.Success);
            // Reloads after a successful delete so the removed inquiries leave the grid.
            await LoadAsync();
        }
        catch (Exception ex) { UiStyle.ShowNotice(FindForm(), "❗", "삭제 실패", ex.Message, UiStyle.Danger); }
    }
}
