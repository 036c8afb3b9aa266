/*
 * Shows download records, or counts grouped by branch or by model, that AdminDownloadService
 * returns, filtered by period, search field, search text, row limit and whether try rows are mixed
 * in. Most filter changes call LoadAsync, which queries the service, refills the grid and then
 * fetches a summary for the status label. A generation counter drops the results of any load that
 * a newer load has overtaken. Each grid row keeps its record in Tag, and selection, delete, the
 * context menu and "this branch only" read the record back from there. The bottom button row and
 * the grid size are recomputed on every resize.
 */
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

// 다운 현황 — 지점 수정창의 체험/다운로드 서브탭을 빠져나온 화면.
namespace Dalvavel.Admin;

/// <summary>
/// 다운 현황 화면. 지점 수정창 안의 ‘체험/다운로드’ 서브탭에 묶여 있던 것을 빼 왔다.
/// </summary>
public sealed class DownloadAdminPanel : Panel
{
    /// <summary>
    /// Runs every query and delete for this panel; it is created once, from the scope string given
    /// to the constructor.
    /// </summary>
    private readonly AdminDownloadService _svc;

    private readonly ComboBox _cmbPeriod = new();
    private readonly ComboBox _cmbView = new();
    private readonly ComboBox _cmbField = new();
    private readonly TextBox _txtSearch = new();
    private readonly ComboBox _cmbLimit = new();
    private readonly Label _lblStatus = new();

    private readonly DataGridView _grid = new();

    private readonly Button _btnRefresh;
    private readonly Button _btnBranchOnly;
    private readonly Button _btnDelete;
    private readonly Button _btnExcel;

    /// <summary>기록에 안 남은 시도까지 보여줄지.</summary>
    private readonly CheckBox _chkTries = new();
    /// <summary>
    /// Debounce for the search box: each keystroke restarts it, so a live load runs 300 ms after
    /// the last keystroke.
    /// </summary>
    private readonly System.Windows.Forms.Timer _typeTimer = new() { Interval = 300 };

    /// <summary>
    /// Result of the last log-view load; it is replaced only if that load is still the newest.
    /// </summary>
    private List<AdminDownloadService.DownRow> _rows = new();
    /// <summary>
    /// Result of the last grouped-view load, kept under the same newest-load rule as _rows.
    /// </summary>
    private List<AdminDownloadService.CountRow> _counts = new();
    /// <summary>
    /// Raised at the start of every LoadAsync; each load compares its own value after every await.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Scales a 96-DPI design size to the current DPI, for example S(100) = 150 at 144 DPI.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>
    /// An index of -1 (nothing selected) also counts as the log view.
    /// </summary>
    private bool IsLogView => _cmbView.SelectedIndex <= 0; // 0 기록, 1 지점별, 2 모델별

    /// <summary>지점 관리에서 열기 — 호스트가 지점 관리 쪽에 심는다(다운 현황이 목록을 가지고 있지 않으므로 거기로 보낸다).</summary>
    public Func<string, string, Task>? OpenBranchRequested { get; set; }

    /// <summary>
    /// Controls are created at design coordinates through S; the real bottom positions are set
    /// later by LayoutButtons.
    /// </summary>
    public DownloadAdminPanel(string scopeAd = "")
    {
        _svc = new AdminDownloadService(scopeAd);
        BackColor = Color.White;

        Controls.Add(Cap("기간", S(4), S(12)));
        // Requests index 1 as the default; FillCombo clamps it when the list is shorter.
        FillCombo(_cmbPeriod, AdminDownloadService.Periods.Select(p => p.Name), 1); // 기본 1주
        Controls.Add(UiStyle.RoundField(_cmbPeriod, new Point(S(46), S(6)), new Size(S(120), S(34))));

        Controls.Add(Cap("보기", S(180), S(12)));
        FillCombo(_cmbView, new[] { "기록", "지점별", "모델별" }, 0);
        Controls.Add(UiStyle.RoundField(_cmbView, new Point(S(222), S(6)), new Size(S(110), S(34))));

        Controls.Add(Cap("검색", S(346), S(12)));
        FillCombo(_cmbField, AdminDownloadService.SearchFields.Select(f => f.Name), 0);
        Controls.Add(UiStyle.RoundField(_cmbField, new Point(S(388), S(6)), new Size(S(130), S(34))));

        _txtSearch.Font = new Font("맑은 고딕", 10.5f);
        _txtSearch.PlaceholderText = "검색어 (비우면 전체)";
        // Any edit restarts the debounce instead of loading at once.
        _txtSearch.TextChanged += (_, _) => { _typeTimer.Stop(); _typeTimer.Start(); };
        _txtSearch.KeyDown += async (_, e) =>
        {
            // Enter cancels the pending debounce so the same search does not run twice, and
            // suppresses the key press so it does not reach the box.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _typeTimer.Stop(); await LoadAsync(); }
        };
        Controls.Add(UiStyle.RoundField(_txtSearch, new Point(S(528), S(6)), new Size(S(260), S(34)), "🔍"));

        Controls.Add(Cap("건수", S(800), S(12)));
        FillCombo(_cmbLimit, AdminDownloadService.RowLimits.Select(n => n.ToString()), 0); // 기본 100
        Controls.Add(UiStyle.RoundField(_cmbLimit, new Point(S(842), S(6)), new Size(S(100), S(34))));

        _chkTries.Text = "기록에 안 남은 시도도";
        _chkTries.Font = new Font("맑은 고딕", 9.5f);
        _chkTries.AutoSize = true;
        _chkTries.Location = new Point(S(950), S(14));
        _chkTries.CheckedChanged += async (_, _) => await LoadAsync();
        Controls.Add(_chkTries);

        // 맨 위 줄 오른쪽 끝에 앉힌다(몇 건 · 지점 수). 자리가 모자라면 숨긴다(겹치지 않게).
        _lblStatus.Location = new Point(S(1060), S(14));
        _lblStatus.AutoSize = true;
        _lblStatus.Font = new Font("맑은 고딕", 9.5f);
        _lblStatus.ForeColor = Color.FromArgb(110, 120, 135);
        _lblStatus.Text = "불러오는 중...";
        // The label auto-sizes when its text changes, so its right-aligned position has to be
        // recomputed.
        _lblStatus.SizeChanged += (_, _) => PlaceStatusLabel();
        Controls.Add(_lblStatus);

        _cmbPeriod.SelectedIndexChanged += async (_, _) => await LoadAsync();
        _cmbField.SelectedIndexChanged += async (_, _) =>
        {
            // With an empty search box the field choice has no effect on the result, so it reloads
            // only when there is text.
            if (_txtSearch.Text.Trim().Length > 0) await LoadAsync();
        };
        _cmbLimit.SelectedIndexChanged += async (_, _) => await LoadAsync();
        _cmbView.SelectedIndexChanged += async (_, _) =>
        {
            // Columns must match the view before the fill methods add rows by position.
            BuildColumns();
            await LoadAsync();
        };

        _grid.Location = new Point(S(4), S(52));
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.ReadOnly = true;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        _grid.Font = new Font("맑은 고딕", 9.5f);
        UiStyle.StyleGrid(_grid, S(28));
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        // A double-click on the header gives RowIndex -1 and is ignored.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await ShowBranchOnlyAsync(); };

        var menu = new ContextMenuStrip { Font = new Font("맑은 고딕", 10f) };
        // A right-click selects only the row under the pointer and moves CurrentCell to it, so the
        // context menu and CurrentBranch act on that row.
        _grid.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var hit = _grid.HitTest(e.X, e.Y);
            if (hit.RowIndex < 0) return;
            _grid.ClearSelection();
            _grid.Rows[hit.RowIndex].Selected = true;
            _grid.CurrentCell = _grid.Rows[hit.RowIndex].Cells[0];
        };
        menu.Opening += (_, e) =>
        {
            // The menu is rebuilt on every opening so that its handlers capture the branch of the
            // row that is current right now.
            menu.Items.Clear();
            var (bid, bname) = CurrentBranch();
            // 받는 쪽이 없거나 고른 줄에 지점이 없으면 메뉴 자체를 내보이지 않는다.
            if (OpenBranchRequested == null || bid.Length == 0)
            {
                e.Cancel = true;
                return;
            }
            var only = new ToolStripMenuItem("🏪  이 지점만 보기");
            only.Click += async (_, _) => await ShowBranchOnlyAsync();
            menu.Items.Add(only);

            // 지점 관리에서 열기 — 호스트가 지점 관리 쪽 패널로 넘긴다.
            var open = new ToolStripMenuItem("↗  지점 관리에서 열기");
            // Uses the id and name captured when the menu opened, not the row that is current at
            // the time of the click.
            open.Click += async (_, _) => await OpenBranchRequested!(bid, bname);
            menu.Items.Add(open);
        };
        _grid.ContextMenuStrip = menu;
        Controls.Add(_grid);
        BuildColumns();

        // ── 맨 아래 줄 ──
        _btnRefresh = UiStyle.MakeCardButton("🔄  새로고침", new Point(S(4), 0), new Size(S(150), S(46)), UiStyle.Accent);
        _btnRefresh.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnRefresh.Click += async (_, _) => await LoadAsync();

        _btnBranchOnly = UiStyle.MakeSoftButton("🏪  이 지점만 보기", new Point(S(4), 0), new Size(S(180), S(46)));
        _btnBranchOnly.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnBranchOnly.Click += async (_, _) => await ShowBranchOnlyAsync();

        _btnDelete = UiStyle.MakeSoftButton("🗑  선택 삭제", new Point(S(4), 0), new Size(S(160), S(46)));
        _btnDelete.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnDelete.Click += async (_, _) => await DeleteSelectedAsync();

        _btnExcel = UiStyle.MakeSoftButton("📄  엑셀로 저장", new Point(S(4), 0), new Size(S(170), S(46)));
        _btnExcel.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnExcel.Click += (_, _) => SaveCsv();

        // Add order does not matter here, because LayoutButtons places the buttons from its own
        // array.
        Controls.Add(_btnRefresh);
        Controls.Add(_btnBranchOnly);
        Controls.Add(_btnExcel);
        Controls.Add(_btnDelete);

        // ── 검색칸 입력 디바운스 ──
        _typeTimer.Tick += async (_, _) => { _typeTimer.Stop(); await LoadAsync(live: true); };
        Disposed += (_, _) => _typeTimer.Dispose();
        Resize += (_, _) => LayoutButtons();
        LayoutButtons();
        UpdateButtons();

        // The first load waits until the window handle exists.
        HandleCreated += async (_, _) => await LoadAsync();
    }

    private Label Cap(string text, int x, int y) => new()
    {
        Text = text,
        Location = new Point(x, y),
        AutoSize = true,
        Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
        ForeColor = UiStyle.TitleNavy,
    };

    private static void FillCombo(ComboBox cb, IEnumerable<string> items, int index)
    {
        cb.Font = new Font("맑은 고딕", 10f);
        cb.DropDownStyle = ComboBoxStyle.DropDownList;
        cb.Items.AddRange(items.Cast<object>().ToArray());
        if (cb.Items.Count > 0)
        {
            // Clamps the requested index; for example, index 1 with a single item selects 0. An
            // empty list leaves the selection at -1, which LoadAsync treats as 0.
            cb.SelectedIndex = Math.Min(index, cb.Items.Count - 1);
        }
    }

    /// <summary>보기에 맞춰 열을 다시 만든다(기록 9열 · 지점별/모델별 4열).</summary>
    private void BuildColumns()
    {
        _grid.Columns.Clear();
        if (IsLogView)
        {
            Ctn("date", "일시", 140);
            Ctn("name", "지점명", 160);
            Ctn("id", "아이디", 100);
            Ctn("model", "모델", 380);
            Ctn("ver", "프로그램", 80);
            Ctn("ad", "소속", 70);
            Ctn("ip", "IP", 120);
            Ctn("mac", "MAC", 140);
            Ctn("host", "컴퓨터", 150);
        }
        else
        {
            // Any view other than index 1 here is the model view.
            var byBranch = _cmbView.SelectedIndex == 1;
            Ctn("name", byBranch ? "지점명" : "모델", byBranch ? 240 : 420);
            Ctn("sub", byBranch ? "아이디" : "소속", 120);
            Ctn("count", "건수", 90);
            Ctn("last", "마지막", 150);
        }
    }

    private void LayoutButtons()
    {
        // A minimized or not yet sized panel has height 0; layout is skipped until it has a real
        // height.
        if (ClientSize.Height <= 0) return;
        var btns = new[] { _btnRefresh, _btnBranchOnly, _btnExcel, _btnDelete };
        var x = S(4);
        var gap = S(8);
        var btnH = S(54);
        var y = ClientSize.Height - btnH;
        foreach (var b in btns)
        {
            b.Left = x;
            b.Top = y;
            x += b.Width + gap;
        }
        // The grid fills from its top to 10 px above the buttons, but never shrinks below S(100).
        _grid.Size = new Size(ClientSize.Width - S(8), Math.Max(S(100), y - _grid.Top - S(10)));
        PlaceStatusLabel();
    }

    private void PlaceStatusLabel()
    {
        if (ClientSize.Width <= 0) return;
        var left = ClientSize.Width - _lblStatus.Width - S(8);
        // The label is hidden unless its left edge stays right of S(950), where the checkbox sits.
        // At 96 DPI, a width of 1200 and a label 150 wide give left = 1042, so it is shown.
        var show = left > S(950);
        _lblStatus.Visible = show;
        if (show) _lblStatus.Left = left;
    }

    /// <summary>선택이 바뀔 때 단추 상태를 맞춘다(기록 보기에서 고른 줄만 센다).</summary>
    private void UpdateButtons()
    {
        // Enabled for any current row; ShowBranchOnlyAsync itself rejects rows it cannot use.
        _btnBranchOnly.Enabled = _grid.CurrentRow != null;
        var selected = SelectedRows();
        _btnDelete.Enabled = selected.Count > 0;
        // The count appears only when more than one row is picked.
        _btnDelete.Text = selected.Count > 1 ? $"🗑  선택 삭제 ({selected.Count})" : "🗑  선택 삭제";
    }

    /// <summary>기록 보기에서 고른 줄(시도 줄 포함). 다른 보기에서는 비어 있다.</summary>
    private List<AdminDownloadService.DownRow> SelectedRows()
    {
        var list = new List<AdminDownloadService.DownRow>();
        if (!IsLogView) return list;
        // SelectedRows is taken from the grid selection, not from the current row alone.
        foreach (DataGridViewRow r in _grid.SelectedRows)
        {
            // Each grid row carries its record in Tag, set by FillLogGrid, so sorting the grid
            // does not change which record a row stands for. Rows without a record are skipped.
            if (r.Tag is AdminDownloadService.DownRow d) list.Add(d);
        }
        return list;
    }

    private async Task DeleteSelectedAsync()
    {
        var picked = SelectedRows();
        // Try rows are counted before they are filtered out, so the notice can report how many
        // were skipped.
        var tries = picked.Count(p => p.IsTry);
        picked = picked.Where(p => !p.IsTry).ToList(); // 시도 줄은 지우지 않는다
        if (picked.Count == 0)
        {
            if (tries > 0)
            {
                UiStyle.ShowNotice(FindForm(), "ℹ", "지울 수 없는 줄입니다",
                    $"고른 {tries:N0}건은 계측에서 섞어 온 시도 줄입니다(연한 주황)." +
                    "\n다운현황 기록이 아니라 지울 대상이 없습니다.", UiStyle.Accent);
            }
            return;
        }

        // Previews at most five rows; with 8 picked, it shows 5 lines plus a "3 more" line.
        var preview = string.Join("\n", picked.Take(5).Select(p => $"  {p.Date}   {p.BranchName}   {p.Model}"));
        if (picked.Count > 5) preview += $"\n  … 외 {picked.Count - 5:N0}건";

        if (!UiStyle.ShowConfirm(FindForm(), "🗑  다운 기록 삭제", UiStyle.Danger,
                $"고른 기록 {picked.Count:N0}건을 지웁니다. 되돌릴 수 없습니다.\n\n{preview}\n\n" +
                "설치 이력이라 지우면 그 지점이 언제 무엇을 돌렸는지 알 수 없게 됩니다.",
                "삭제", UiStyle.Danger, "취  소")) return;

        _lblStatus.Text = "삭제 중...";
        try
        {
            // Deletes by Idx and reports the count that the service returns, which the following
            // reload reflects.
            var n = await _svc.DeleteAsync(picked.Select(p => p.Idx).ToList());
            UiStyle.ShowNotice(FindForm(), "✅", "삭제 완료", $"기록 {n:N0}건을 지웠습니다.", UiStyle.Success);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _lblStatus.Text = "삭제 실패";
            UiStyle.ShowNotice(FindForm(), "❗", "삭제 실패", ex.Message, UiStyle.Danger);
        }
    }

    private async Task LoadAsync(bool live = false)
    {
        // Claims a new generation, which makes every load already in flight stale.
        var mine = ++_generation;
        _lblStatus.Text = "조회 중...";
        try
        {
            // Math.Max maps a missing selection (-1) to the first entry.
            var days = AdminDownloadService.Periods[Math.Max(0, _cmbPeriod.SelectedIndex)].Days;
            // Falls back to the 지점명 field when no field is selected.
            var field = _cmbField.SelectedItem?.ToString() ?? "지점명";
            var key = _txtSearch.Text;
            var max = AdminDownloadService.RowLimits[Math.Max(0, _cmbLimit.SelectedIndex)];

            if (IsLogView) // ── 기록 보기 ──
            {
                var rows = await _svc.SearchAsync(days, field, key, max, _chkTries.Checked);
                // A newer load has started, so this result is discarded without touching the grid
                // or _rows.
                if (mine != _generation) return;
                _rows = rows;
                FillLogGrid();
            }
            else // ── 지점별 / 모델별 집계 ──
            {
                var byBranch = _cmbView.SelectedIndex == 1;
                var counts = await _svc.GroupAsync(byBranch, days, field, key, max);
                if (mine != _generation) return;
                _counts = counts;
                FillCountGrid();
            }

            // The summary is fetched without max, so the total can exceed the rows shown; the note
            // is added when the log view returned max rows or more.
            var (total, branches) = await _svc.SummaryAsync(days, field, key);
            if (mine != _generation) return;
            _lblStatus.Text = $"{total:N0}건 · 지점 {branches:N0}곳" +
                              (IsLogView && _rows.Count >= max ? $"  (최근 {max:N0}건만 표시)" : "");
        }
        catch (Exception ex)
        {
            if (mine != _generation) return;
            _lblStatus.Text = "조회 실패";
            // Failures during live typing only change the label; other failures also show a popup.
            if (!live) UiStyle.ShowNotice(FindForm(), "❗", "조회 실패", ex.Message, UiStyle.Danger);
        }

        // Reached after a successful load or a failed newest load; stale loads have already
        // returned.
        UpdateButtons();
    }

    /// <summary>기록 표를 채운다. 계측에서 섞어 온 시도 줄은 옅은 주황으로 구분한다.</summary>
    private void FillLogGrid()
    {
        _grid.Rows.Clear();
        foreach (var p in _rows)
        {
            // Values follow the log column order from BuildColumns; try rows show "안 남음" in the 소속
            // column instead of the channel.
            var i = _grid.Rows.Add(p.Date, p.BranchName, p.BranchId, p.Model, p.Version,
                p.IsTry ? "안 남음" : p.Channel, p.Ip, p.Mac, p.Host);
            _grid.Rows[i].Tag = p;
            if (p.IsTry)
            {
                _grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 247, 232);
                _grid.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(120, 85, 20);
            }
        }
        // Nothing is preselected, so delete stays disabled until the user picks rows.
        _grid.ClearSelection();
    }

    private void FillCountGrid()
    {
        _grid.Rows.Clear();
        foreach (var p in _counts)
        {
            var i = _grid.Rows.Add(p.Name, p.Sub, p.Count.ToString("N0"), p.Last);
            // Tag holds the CountRow that CurrentBranch and ShowBranchOnlyAsync read back.
            _grid.Rows[i].Tag = p;
        }
    }

    /// <summary>지금 고른 줄의 지점(아이디, 이름). 모델별 보기에서는 지점이 없어 비어 있다.</summary>
    private (string Id, string Name) CurrentBranch()
    {
        var tag = _grid.CurrentRow?.Tag;
        if (tag is null) return ("", "");
        if (IsLogView)
        {
            if (tag is not AdminDownloadService.DownRow d) return ("", "");
            return (d.BranchId, d.BranchName);
        }
        // In the branch view, Sub holds the id and Name holds the branch name; the model view
        // falls through to empty, which cancels the context menu.
        if (_cmbView.SelectedIndex == 1 && tag is AdminDownloadService.CountRow c) return (c.Sub, c.Name);
        return ("", "");
    }

    /// <summary>↳ 이 지점만 보기 — 화면이 곧 그 지점의 이력이 되도록 검색을 바꾼다.</summary>
    private async Task ShowBranchOnlyAsync()
    {
        var tag = _grid.CurrentRow?.Tag;
        if (tag is null) return;
        string bid;
        string label;
        if (IsLogView)
        {
            if (tag is not AdminDownloadService.DownRow d) return;
            bid = d.BranchId;
            label = "아이디";
        }
        else
        {
            if (tag is not AdminDownloadService.CountRow c) return;
            var byBranch = _cmbView.SelectedIndex == 1;
            // In the model view the model name becomes the search key, searched under the 모델
            // field.
            bid = byBranch ? c.Sub : c.Name;
            label = byBranch ? "아이디" : "모델";
        }
        if (bid.Length == 0) return;

        // Each of these three assignments can fire its own handler and start a load; the
        // generation counter keeps only the result of the final LoadAsync below. If the label is
        // not found, FindIndex gives -1 and clears the field selection.
        _cmbField.SelectedIndex = Array.FindIndex(AdminDownloadService.SearchFields, f => f.Name == label);
        _cmbView.SelectedIndex = 0;
        _txtSearch.Text = bid;
        // Setting Text restarted the debounce; stopping it avoids a duplicate live load.
        _typeTimer.Stop();
        await LoadAsync();
    }

    private void SaveCsv()
        => GridCsv.Save(FindForm(), _grid, _cmbView.SelectedIndex == 0 ? "다운로드기록" : "다운로드집계");

    private void Ctn(string key, string header, int w)
    {
        // The key becomes the column name used for the width lookup on the next line; the width is
        // scaled by DPI.
        _grid.Columns.Add(key, header);
        _grid.Columns[key].Width = S(w);
    }
}
