/*
 * Builds one log screen from a LogSpec: a period combo, a debounced search box, an optional
 * grouping checkbox, a read-only multi-select grid, and refresh/delete buttons pinned to the
 * bottom. Every filter change goes through LoadAsync, which reads the period days and search text,
 * asks the service for a grouped list (500 cap) or a plain list (1000 cap), then a total count. A
 * _generation counter discards results that a newer call has overtaken. BuildColumns must run
 * before a load whenever grouping changes, because it captures _grouped, which picks both the
 * columns and the service call.
 */
using System.Linq;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
///  로그 화면 하나 — 기간·검색·삭제는 다 같고 컬럼만 다르다.
///  스펙을 받아 여기서 화면을 만든다.
/// </summary>
public sealed class LogListPanel : Panel
{
    private readonly AdminMiscService _svc;
    private readonly AdminMiscService.LogSpec _spec;

    private readonly ComboBox _cmbPeriod = new();
    private readonly TextBox _txtSearch = new();
    private readonly CheckBox _chkGroup = new();
    private readonly Label _lblStatus = new();
    private readonly DataGridView _grid = new();
    private readonly Button _btnRefresh;
    private readonly Button _btnDelete;
    /// <summary>
    /// Debounce for typing: each keystroke restarts it, so a load fires only after 300 ms of no
    /// typing, and the Tick handler stops it so it fires once.
    /// </summary>
    private readonly System.Windows.Forms.Timer _typeTimer = new() { Interval = 300 };
    /// <summary>
    /// Bumped by every LoadAsync call; a call whose captured number no longer matches after an
    /// await drops its results, so only the newest query writes to the grid and status label.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Snapshot of the checkbox taken in BuildColumns rather than read live, so columns, the
    /// service call and delete enablement always agree with what is on screen.
    /// </summary>
    private bool _grouped;
    private List<string[]> _rows = new();

    public LogListPanel(AdminMiscService svc, AdminMiscService.LogSpec spec)
    {
        _svc = svc;
        _spec = spec;
        BackColor = Color.White;

        // 기간·검색·새로고침·삭제
        Controls.Add(new Label
        {
            Text = "기간",
            Location = new Point(S(4), S(12)),
            AutoSize = true,
            Font = new Font("맑은 고딕", 10, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy
        });
        _cmbPeriod.Font = new Font("맑은 고딕", 10);
        _cmbPeriod.DropDownStyle = ComboBoxStyle.DropDownList;
        // Items follow the order of AdminMiscService.Periods, so SelectedIndex indexes Periods
        // directly in LoadAsync.
        _cmbPeriod.Items.AddRange(AdminMiscService.Periods.Select(p => (object)p.Label).ToArray());
        // Set before the handler below is attached, so construction does not trigger a load.
        _cmbPeriod.SelectedIndex = 0;
        _cmbPeriod.SelectedIndexChanged += async (_, _) => await LoadAsync();
        Controls.Add(UiStyle.RoundField(_cmbPeriod, new Point(S(46), S(6)), new Size(S(120), S(34)), cornerR: 9));

        _txtSearch.Font = new Font("맑은 고딕", 10.5f);
        _txtSearch.PlaceholderText = "검색어 (비우면 전체)";
        // 타이핑 — 멈춘 뒤 조회한다.
        _txtSearch.TextChanged += (_, _) =>
        {
            _typeTimer.Stop();
            _typeTimer.Start();
        };
        _txtSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Keeps the Enter key from being passed on to the text box as a keypress.
                e.SuppressKeyPress = true;
                // Cancels the pending debounced load so this search does not run twice.
                _typeTimer.Stop();
                await LoadAsync();
            }
        };
        Controls.Add(UiStyle.RoundField(_txtSearch, new Point(S(178), S(6)), new Size(S(280), S(34)), icon: "🔍"));

        // Without a group column the checkbox is never added and stays unchecked, so _grouped
        // stays false.
        if (spec.GroupColumn != null)
        {
            _chkGroup.Text = "많은 순으로 묶어 보기";
            _chkGroup.Location = new Point(S(474), S(14));
            _chkGroup.AutoSize = true;
            _chkGroup.Font = new Font("맑은 고딕", 10, FontStyle.Bold);
            _chkGroup.ForeColor = UiStyle.TitleNavy;
            _chkGroup.CheckedChanged += async (_, _) =>
            {
                // Columns are rebuilt first so the loaded rows match the new column count.
                BuildColumns();
                await LoadAsync();
            };
            Controls.Add(_chkGroup);
        }

        _lblStatus.Location = new Point(S(680), S(14));
        _lblStatus.AutoSize = true;
        _lblStatus.Font = new Font("맑은 고딕", 9.5f);
        _lblStatus.ForeColor = Color.FromArgb(110, 120, 135);
        _lblStatus.Text = "불러오는 중...";
        Controls.Add(_lblStatus);

        Controls.Add(new Label
        {
            Text = spec.Note,
            Location = new Point(S(4), S(48)),
            AutoSize = true,
            Font = new Font("맑은 고딕", 9f),
            ForeColor = Color.FromArgb(120, 130, 145)
        });
        _grid.Location = new Point(S(4), S(74));
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.ReadOnly = true;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        _grid.Font = new Font("맑은 고딕", 9.5f);
        UiStyle.StyleGrid(_grid, S(28));
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        Controls.Add(_grid);

        BuildColumns();

        _btnRefresh = UiStyle.MakeCardButton("🔄  새로고침", new Point(S(4), 0), new Size(S(150), S(46)), UiStyle.Accent);
        _btnRefresh.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnRefresh.Click += async (_, _) => await LoadAsync();
        _btnDelete = UiStyle.MakeSoftButton("🗑  선택 삭제", new Point(S(4), 0), new Size(S(160), S(46)));
        _btnDelete.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnDelete.Click += async (_, _) => await DeleteSelectedAsync();
        Controls.Add(_btnRefresh);
        Controls.Add(_btnDelete);

        _typeTimer.Tick += async (_, _) =>
        {
            _typeTimer.Stop();
            await LoadAsync(live: true);
        };
        Disposed += (_, _) => _typeTimer.Dispose();
        Resize += (_, _) => LayoutButtons();
        LayoutButtons();
        UpdateButtons();

        // 조회는 핸들이 만들어진 뒤에 건다.
        HandleCreated += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Scales a 96-DPI design value to CurrentDpi, truncating; at 144 DPI, S(46) gives 69.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    private void BuildColumns()
    {
        _grouped = _chkGroup.Checked;
        _grid.Columns.Clear();
        if (_grouped)
        {
            // Grouped view shows the spec's last column as the group label, then a count and a
            // last-seen column.
            AddColumn("g", _spec.Columns.Last().Header, 480);
            AddColumn("n", "건수", 100);
            AddColumn("last", "마지막", 160);
            return;
        }
        // 칸마다 자기 이름을 따로 건다.
        for (int i = 0; i < _spec.Columns.Length; i++)
            AddColumn("c" + i, _spec.Columns[i].Header, _spec.Columns[i].Width);
    }

    // 버튼은 창 아래에 붙이고 남는 높이를 그리드에 준다
    private void LayoutButtons()
    {
        // Nothing to lay out before the panel has a height.
        if (ClientSize.Height <= 0) return;
        const int bh = 54; // 버튼 높이 + 여백
        // At 96 DPI with height 600, baseTop is 546 and the grid gets 546 - 74 - 10 = 462, never
        // less than S(100).
        int baseTop = ClientSize.Height - S(bh);
        int x = S(4);
        foreach (var b in new[] { _btnRefresh, _btnDelete })
        {
            b.Left = x;
            b.Top = baseTop;
            x += b.Width + S(8);
        }
        _grid.Size = new Size(ClientSize.Width - S(8), Math.Max(S(100), (baseTop - _grid.Top) - S(10)));
    }

    private void UpdateButtons()
    {
        // Grouped rows are aggregates, not records, so grouping forces the count to 0 and disables
        // delete.
        int n = _grouped ? 0 : _grid.SelectedRows.Count;
        _btnDelete.Enabled = n > 0;
        _btnDelete.Text = n > 1 ? $"🗑  선택 삭제 ({n})" : "🗑  선택 삭제";
    }

    private async Task LoadAsync(bool live = false)
    {
        int mine = ++_generation;
        _lblStatus.Text = "조회 중...";
        try
        {
            // Math.Max guards against SelectedIndex -1 when nothing is selected.
            int days = AdminMiscService.Periods[Math.Max(0, _cmbPeriod.SelectedIndex)].Days;
            string key = _txtSearch.Text;
            List<string[]> rows = _grouped
                ? await _svc.GroupAsync(_spec, days, key, 500)
                : await _svc.ListAsync(_spec, days, key, 1000);
            if (mine != _generation) return;

            _rows = rows;
            _grid.Rows.Clear();
            // Each string array fills the cells and is also kept in Tag, so delete sends the exact
            // record back.
            foreach (var r in _rows) _grid.Rows[_grid.Rows.Add(r.Cast<object>().ToArray())].Tag = r;
            _grid.ClearSelection();
            // The count is a second await, so the generation is checked again before writing the
            // label.
            int total = await _svc.CountAsync(_spec, days, key);
            if (mine != _generation) return;
            // For example, total 12345 with 1000 plain rows shows "12,345건  (최근 1,000건만 표시)"; the
            // cap note appears only in the plain view once the 1000 limit is reached.
            _lblStatus.Text = total.ToString("N0") + "건" + (!_grouped && _rows.Count >= 1000 ? "  (최근 1,000건만 표시)" : "");
        }
        catch (Exception ex)
        {
            // A failed query that a newer one has overtaken stays silent.
            if (mine != _generation) return;
            _lblStatus.Text = "조회 실패";
            // Loads triggered by typing only update the label; explicit loads also show a notice.
            if (!live) UiStyle.ShowNotice(FindForm(), "❗", "조회 실패", ex.Message, UiStyle.Danger);
        }
        UpdateButtons();
    }

    private async Task DeleteSelectedAsync()
    {
        // Grouped rows carry no record arrays in Tag, so delete is refused there.
        if (_grouped) return;
        var picked = new List<string[]>();
        foreach (DataGridViewRow row in _grid.SelectedRows)
            if (row.Tag is string[] rec) picked.Add(rec);
        if (picked.Count == 0) return;

        // Preview lists the first 5 records, first 3 fields each; with 8 picked it adds "… 외 3건".
        string preview = string.Join("\n", picked.Take(5).Select(p => "  " + string.Join("   ", p.Take(3))));
        if (picked.Count > 5) preview += $"\n  … 외 {picked.Count - 5:N0}건";
        if (!UiStyle.ShowConfirm(FindForm(), "🗑  " + _spec.Title + " 삭제", UiStyle.Danger,
            $"고른 기록 {picked.Count:N0}건을 지웁니다. 되돌릴 수 없습니다.\n\n{preview}", "삭제", UiStyle.Danger)) return;

        try
        {
            // The service's own count is reported, not picked.Count.
            int n = await _svc.DeleteAsync(_spec, picked);
            UiStyle.ShowNotice(FindForm(), "✅", "삭제 완료", $"기록 {n:N0}건을 지웠습니다.", UiStyle.Success);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "삭제 실패", ex.Message, UiStyle.Danger);
        }
    }

    private void AddColumn(string key, string header, int w)
    {
        _grid.Columns.Add(key, header);
        _grid.Columns[key].Width = S(w);
    }
}
