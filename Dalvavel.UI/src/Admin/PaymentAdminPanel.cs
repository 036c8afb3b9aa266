using Dalvavel.Core.Services;

namespace Dalvavel.Admin;

/// <summary>
/// 💳 요금 관리 — 대리점 지점의 결제 방식·월 이용료·메모를 한 목록으로 보고, 고를 지점을 두 번 누르거나
/// [수정]으로 PaymentEditDialog 를 띄워 저장한다.
/// </summary>
public sealed class PaymentAdminPanel : Panel
{
    int Dpi => Dalvavel.UI.Forms.UiStyle.DpiOr96(this);

    private static readonly Color Sub = Color.FromArgb(110, 120, 135);
    private static readonly Color Accent = Color.FromArgb(0, 112, 192);
    private static readonly Color Danger = Color.FromArgb(214, 60, 50);

    private readonly string _scopeAd;
    private readonly TextBox _txtSearch = new();
    private readonly Label _lblStatus = new();
    private readonly DataGridView _grid = new();
    private readonly Button _btnEdit = new();
    private readonly Button _btnRefresh = new();
    private readonly Timer _typeTimer = new() { Interval = 300 };
    private List<AdminPaymentService.PaymentRow> _rows = new();
    private int _generation;

    private int S(int v) => (int)(v * Dpi / 96f);

    public PaymentAdminPanel(string scopeAd)
    {
        _scopeAd = (scopeAd ?? "").Trim();
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);

        _txtSearch.Font = new Font("맑은 고딕", 10.5f);
        _txtSearch.SetBounds(S(4), S(8), S(300), S(28));
        _txtSearch.TextChanged += (_, _) => { _typeTimer.Stop(); _typeTimer.Start(); };
        _typeTimer.Tick += async (_, _) => { _typeTimer.Stop(); await LoadAsync(); };
        Controls.Add(_txtSearch);
        Controls.Add(new Label { Text = "🔍 아이디 · 지점명", Location = new Point(S(312), S(13)), AutoSize = true, ForeColor = Sub });

        _lblStatus.Location = new Point(S(460), S(13));
        _lblStatus.AutoSize = true;
        _lblStatus.ForeColor = Sub;
        Controls.Add(_lblStatus);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        Dalvavel.UI.Forms.UiStyle.StyleGrid(_grid, S(28));   // 다른 관리 칸과 같은 표 모양
        _grid.Columns.Add("name", "지점명");
        _grid.Columns.Add("id", "아이디");
        _grid.Columns.Add("state", "상태");
        _grid.Columns.Add("cms", "결제");
        _grid.Columns.Add("fee", "월 이용료");
        _grid.Columns.Add("memo", "메모");
        _grid.Columns["name"].Width = S(220);
        _grid.Columns["id"].Width = S(130);
        _grid.Columns["state"].Width = S(80);
        _grid.Columns["cms"].Width = S(90);
        _grid.Columns["fee"].Width = S(100);
        _grid.Columns["fee"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns["memo"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await EditAsync(); };
        _grid.SelectionChanged += (_, _) => _btnEdit.Enabled = Selected != null;
        Controls.Add(_grid);

        _btnEdit.Text = "✏  수정";
        _btnEdit.FlatStyle = FlatStyle.Flat;
        _btnEdit.BackColor = Accent;
        _btnEdit.ForeColor = Color.White;
        _btnEdit.FlatAppearance.BorderSize = 0;
        _btnEdit.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnEdit.Enabled = false;
        _btnEdit.Click += async (_, _) => await EditAsync();
        _btnRefresh.Text = "🔄  새로고침";
        _btnRefresh.FlatStyle = FlatStyle.Flat;
        _btnRefresh.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnRefresh.Click += async (_, _) => await LoadAsync();
        Controls.Add(_btnEdit);
        Controls.Add(_btnRefresh);

        Resize += (_, _) => LayoutParts();
        Disposed += (_, _) => _typeTimer.Dispose();
        LayoutParts();
        HandleCreated += async (_, _) => await LoadAsync();
    }

    private AdminPaymentService.PaymentRow? Selected =>
        _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as AdminPaymentService.PaymentRow : null;

    private void LayoutParts()
    {
        int bh = S(44), by = ClientSize.Height - bh - S(6);
        _btnEdit.SetBounds(S(4), by, S(140), bh);
        _btnRefresh.SetBounds(S(152), by, S(140), bh);
        _grid.SetBounds(S(4), S(46), Math.Max(S(200), ClientSize.Width - S(8)), Math.Max(S(100), by - S(52)));
    }

    private async Task LoadAsync()
    {
        int gen = ++_generation;
        _lblStatus.Text = "불러오는 중…";
        try
        {
            var rows = await AdminPaymentService.ListAsync(_scopeAd, _txtSearch.Text);
            if (gen != _generation || IsDisposed) return;
            _rows = rows;
            string? keep = Selected?.Id;
            _grid.Rows.Clear();
            foreach (var p in _rows)
            {
                int i = _grid.Rows.Add(p.BranchName, p.Id, p.IsStopped ? "사용정지" : "사용 중", p.Cms,
                    long.TryParse(p.Fee, out var fee) ? fee.ToString("N0") : p.Fee, p.Memo);
                var row = _grid.Rows[i];
                row.Tag = p;
                if (p.IsStopped) row.DefaultCellStyle.ForeColor = Danger;
                if (p.Id == keep) row.Selected = true;
            }
            _lblStatus.Text = $"{_rows.Count}곳 · 정지 {_rows.Count(r => r.IsStopped)}곳 · 메모 {_rows.Count(r => r.HasMemo)}곳";
        }
        catch (Exception ex)
        {
            if (!IsDisposed) _lblStatus.Text = "목록을 읽지 못했습니다: " + ex.Message;
        }
    }

    private async Task EditAsync()
    {
        var p = Selected;
        var owner = FindForm();
        if (p == null || owner == null) return;
        var r = await PaymentEditDialog.AskAsync(owner, p);
        if (r == null) return;
        bool ok;
        try { ok = await AdminPaymentService.SaveAsync(p.Id, r.Value.cms, r.Value.fee, r.Value.memo, _scopeAd); }
        catch (Exception ex) { _lblStatus.Text = "저장하지 못했습니다: " + ex.Message; return; }
        _lblStatus.Text = ok ? $"{p.BranchName} 저장했습니다." : $"{p.BranchName} 저장하지 못했습니다 — 지점을 찾지 못했습니다.";
        if (ok) await LoadAsync();
    }
}
