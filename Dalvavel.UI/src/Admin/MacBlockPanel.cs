/*
 * Shows the block list and lets the operator search it, add entries through a dialog, and remove
 * selected rows. Typing is debounced at 250 ms. Enter, refresh and each completed add or delete
 * reload through LoadAsync, which uses a _generation counter to drop stale results and keeps a
 * CutRow in each grid row's Tag. Rows whose MAC value does not pass LooksLikeMac are greyed out.
 * Adding confirms a summary of the dialog values, then reports inserted versus skipped entries;
 * removing sends the selected rows' Idx values to the service.
 */
using System.Linq;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
///  ☆ 인증차단 목록.
///  한 화면에서 들어간 것을 보고, 넣고, 뺀다.
/// </summary>
public sealed class MacBlockPanel : Panel
{
    private readonly AdminMiscService _svc;
    private readonly TextBox _txtSearch = new();
    private readonly Label _lblStatus = new();
    private readonly DataGridView _grid = new();
    private readonly Button _btnAdd;
    private readonly Button _btnDelete;
    private readonly Button _btnRefresh;
    /// <summary>
    /// Restarted by each keystroke; fires once after 250 ms of quiet.
    /// </summary>
    private readonly System.Windows.Forms.Timer _typeTimer = new() { Interval = 250 };
    /// <summary>
    /// Incremented per LoadAsync call; a stale call returns before touching the grid.
    /// </summary>
    private int _generation;
    private List<AdminMiscService.CutRow> _rows = new();

    public MacBlockPanel(AdminMiscService svc)
    {
        _svc = svc;
        BackColor = Color.White;

        // 검색이 없으면 운영자한테는 이 목록이 없는 것과 같다 — 맨 위에 뒀다
        _txtSearch.Font = new Font("맑은 고딕", 10.5f);
        _txtSearch.PlaceholderText = "지점명 · 아이디 · MAC · IP · 비고";
        _txtSearch.TextChanged += (_, _) =>
        {
            _typeTimer.Stop();
            _typeTimer.Start();
        };
        _txtSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                _typeTimer.Stop();
                await LoadAsync();
            }
        };
        Controls.Add(UiStyle.RoundField(_txtSearch, new Point(S(4), S(6)), new Size(S(320), S(34)), icon: "🔍"));

        _lblStatus.Location = new Point(S(340), S(14));
        _lblStatus.AutoSize = true;
        _lblStatus.Font = new Font("맑은 고딕", 9.5f);
        _lblStatus.ForeColor = Color.FromArgb(110, 120, 135);
        Controls.Add(_lblStatus);

        // 차단의 실체: MAC이 있는 행은 그 PC의 로그인을, 아이디가 있는 행은 인증초기화를 막는다.
        Controls.Add(new Label
        {
            Text = "MAC 이 있으면 그 PC의 로그인을 막고, 아이디가 있으면 셀프 인증초기화를 막습니다. 차단은 반드시 여기서 넣으세요 — 옛 VB6 어드민으로 넣으면 값 대신 라벨이 들어가 차단이 안 됩니다.",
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
        // Column order must match the argument order of Rows.Add in LoadAsync.
        _grid.Columns.Add("date", "등록일");
        _grid.Columns.Add("name", "지점명");
        _grid.Columns.Add("id", "아이디");
        _grid.Columns.Add("mac", "MAC");
        _grid.Columns.Add("ip", "IP");
        _grid.Columns.Add("etc", "비고");
        _grid.Columns["date"].Width = S(150);
        _grid.Columns["name"].Width = S(220);
        _grid.Columns["id"].Width = S(140);
        _grid.Columns["mac"].Width = S(170);
        _grid.Columns["ip"].Width = S(140);
        _grid.Columns["etc"].Width = S(220);
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        Controls.Add(_grid);

        _btnAdd = UiStyle.MakeCardButton("➕  차단 추가", new Point(S(4), 0), new Size(S(150), S(46)), UiStyle.Danger);
        _btnAdd.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnAdd.Click += async (_, _) => await AddAsync();
        _btnDelete = UiStyle.MakeSoftButton("🗑  차단 해제", new Point(S(4), 0), new Size(S(160), S(46)));
        _btnDelete.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnDelete.Click += async (_, _) => await DeleteAsync();
        _btnRefresh = UiStyle.MakeSoftButton("🔄  새로고침", new Point(S(4), 0), new Size(S(140), S(46)));
        _btnRefresh.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnRefresh.Click += async (_, _) => await LoadAsync();
        Controls.Add(_btnAdd);
        Controls.Add(_btnDelete);
        Controls.Add(_btnRefresh);

        _typeTimer.Tick += async (_, _) =>
        {
            _typeTimer.Stop();
            await LoadAsync(live: true);
        };
        Disposed += (_, _) => _typeTimer.Dispose();
        Resize += (_, _) => LayoutButtons();
        // Runs once here because Resize may not fire for the initial size.
        LayoutButtons();
        UpdateButtons();
        // 조회는 핸들이 만들어진 뒤에 건다.
        HandleCreated += async (_, _) => await LoadAsync();
    }

    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    private void LayoutButtons()
    {
        if (ClientSize.Height <= 0) return;
        const int bh = 54;
        int baseTop = ClientSize.Height - S(bh);
        int x = S(4);
        // Buttons sit left to right with an S(8) gap; with the sizes given at construction and 96
        // DPI they land at x 4, 162 and 330.
        foreach (var b in new[] { _btnAdd, _btnDelete, _btnRefresh })
        {
            b.Left = x;
            b.Top = baseTop;
            x += b.Width + S(8);
        }
        // The grid fills the space down to 10 px above the buttons, but is never shorter than
        // S(100).
        _grid.Size = new Size(ClientSize.Width - S(8), Math.Max(S(100), (baseTop - _grid.Top) - S(10)));
    }

    private void UpdateButtons()
    {
        // Unlike the log panel there is no grouped mode, so any selection enables removal.
        int n = _grid.SelectedRows.Count;
        _btnDelete.Enabled = n > 0;
        _btnDelete.Text = n > 1 ? $"🗑  차단 해제 ({n})" : "🗑  차단 해제";
    }

    private async Task LoadAsync(bool live = false)
    {
        int mine = ++_generation;
        _lblStatus.Text = "조회 중...";
        try
        {
            // At most 500 rows, with the search text passed as typed, including empty.
            var list = await _svc.ListCutAsync(_txtSearch.Text, 500);
            if (mine != _generation) return;
            _rows = list;
            _grid.Rows.Clear();
            foreach (var r in _rows)
            {
                // The CutRow in Tag is what DeleteAsync reads back for its Idx.
                int i = _grid.Rows.Add(r.Date, r.Name, r.Id, r.Mac, r.Ip, r.Etc);
                _grid.Rows[i].Tag = r;
                // MAC이 아닌 리터럴은 흐리게 — 이런 행은 넣어도 막히지 않는다
                if (!LooksLikeMac(r.Mac))
                    _grid.Rows[i].Cells["mac"].Style.ForeColor = Color.FromArgb(170, 176, 188);
            }
            _grid.ClearSelection();
            // Shows the returned row count, so it never exceeds 500; no separate total is queried.
            _lblStatus.Text = _rows.Count.ToString("N0") + "건";
        }
        catch (Exception ex)
        {
            // Errors from an overtaken query are ignored.
            if (mine != _generation) return;
            _lblStatus.Text = "조회 실패";
            // Debounced loads fail quietly in the label; explicit loads also show a notice.
            if (!live) UiStyle.ShowNotice(FindForm(), "❗", "조회 실패", ex.Message, UiStyle.Danger);
        }
        UpdateButtons();
    }

    // dd-dd-dd / dd:dd 류. 흐림 표시만 하는 용도
    private static bool LooksLikeMac(string v)
    {
        // Needs at least 12 characters after trimming and at least four '-' or ':' separators;
        // "00-11-22-33-44-55" passes, and 12 digits with no separators fail.
        v = v.Trim();
        return v.Length >= 12 && v.Count(ch => ch == '-' || ch == ':') >= 4;
    }

    private async Task AddAsync()
    {
        // A null result means the dialog was cancelled.
        var r = await MacBlockAddDialog.AskAsync(FindForm(), _svc);
        if (r == null) return;
        var (name, id, macs, ip, etc) = r.Value;
        // MACs go one per line, indented to sit under the "MAC" label in the confirm text.
        string preview = macs.Count == 0 ? "(없음)" : string.Join("\n           ", macs);
        int k = macs.Count;
        // Each warning sentence appears only for its part: the login line when any MAC is given,
        // the reset line when an id is given.
        string note = $"{(k > 0 ? $"MAC {k:N0}개 — 이 랜카드를 쓰는 PC 는 어떤 아이디로도 로그인할 수 없게 됩니다.\n" : "")}"
                      + (id.Length > 0 ? "이 아이디는 셀프 인증초기화를 할 수 없게 됩니다." : "");
        if (!UiStyle.ShowConfirm(FindForm(), "⛔  차단 추가", UiStyle.Danger,
            "아래를 차단 명단에 넣습니다.\n\n"
            + "지점명 :  " + (name.Length > 0 ? name : "(없음)") + "\n"
            + "아이디 :  " + (id.Length > 0 ? id : "(없음)") + "\n"
            + "MAC   :  " + preview + "\n"
            + "IP    :  " + (ip.Length > 0 ? ip : "(없음)") + "\n\n"
            + note, "차단", UiStyle.Danger)) return;

        try
        {
            // n is the number of entries actually inserted.
            int n = await _svc.AddCutManyAsync(name, id, macs, ip, etc);
            if (n > 0)
            {
                // With 5 MACs and n = 3, the notice adds that 2 were skipped; an id-only entry
                // never shows this line.
                string skipped = macs.Count > n ? $"\n({macs.Count - n:N0}개는 이미 명단에 있어 건너뛰었습니다)" : "";
                UiStyle.ShowNotice(FindForm(), "✅", "차단 추가", $"{n:N0}건을 차단 명단에 넣었습니다.{skipped}", UiStyle.Success);
                await LoadAsync();
            }
            // 다 건너뛰었으면 성공이 아니다.
            else if (macs.Count > 0)
                UiStyle.ShowNotice(FindForm(), "ℹ️", "차단 추가", "고른 MAC 은 이미 전부 차단 명단에 있습니다.", UiStyle.Warning);
            else
                UiStyle.ShowNotice(FindForm(), "❗", "실패", "넣지 못했습니다.", UiStyle.Danger);
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", ex.Message, UiStyle.Danger);
        }
    }

    private async Task DeleteAsync()
    {
        var picked = new List<AdminMiscService.CutRow>();
        foreach (DataGridViewRow row in _grid.SelectedRows)
            if (row.Tag is AdminMiscService.CutRow cr) picked.Add(cr);
        if (picked.Count == 0) return;

        // Preview shows name, id and MAC for the first 5 rows, then a remaining count.
        string preview = string.Join("\n", picked.Take(5).Select(p => $"  {p.Name}   {p.Id}   {p.Mac}"));
        if (picked.Count > 5) preview += $"\n  … 외 {picked.Count - 5:N0}건";
        if (!UiStyle.ShowConfirm(FindForm(), "🗑  차단 해제", UiStyle.Warning,
            $"고른 {picked.Count:N0}건을 차단 명단에서 뺍니다.\n\n{preview}\n\n"
            + "빼면 다시 로그인·인증초기화가 됩니다.", "해제", UiStyle.Warning)) return;

        try
        {
            // Rows are removed by their Idx key, not by field values.
            int n = await _svc.DeleteCutAsync(picked.Select(p => p.Idx).ToList());
            UiStyle.ShowNotice(FindForm(), "✅", "차단 해제", $"{n:N0}건을 뺐습니다.", UiStyle.Success);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(FindForm(), "❗", "실패", ex.Message, UiStyle.Danger);
        }
    }
}
