using Dalvavel.Core.Services;

namespace Dalvavel.Admin;

/// <summary>
/// 🩺 로그인 막힘 — 매장이 "로그인이 안 된다"고 할 때 아이디·IP·MAC 으로 로그인 실패 기록을 찾아
/// 최근 실패와 사유별 건수를 보여 주고, 사유마다 할 일을 한 줄로 알려 준다.
/// </summary>
public sealed class LoginHelpPanel : Panel
{
    int Dpi => Dalvavel.UI.Forms.UiStyle.DpiOr96(this);

    private static readonly Color Navy = Color.FromArgb(26, 43, 76);
    private static readonly Color Sub = Color.FromArgb(110, 120, 135);
    private static readonly Color Accent = Color.FromArgb(0, 112, 192);

    private readonly AdminMiscService _svc;
    private readonly AdminMiscService.LogSpec _spec = AdminMiscService.Logs.First(l => l.Key == "loginfail");
    private readonly TextBox _txtKey = new();
    private readonly ComboBox _cmbPeriod = new();
    private readonly Button _btnFind = new();
    private readonly Label _lblSummary = new();
    private readonly DataGridView _grid = new();
    private int _generation;

    private int S(int v) => (int)(v * Dpi / 96f);

    public LoginHelpPanel(AdminMiscService svc, string myId)
    {
        _svc = svc;
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);

        Controls.Add(new Label
        {
            Text = "매장 아이디 · 공인 IP · MAC 중 하나를 넣고 [찾기]. 같은 아이디가 연속 5번 틀리면 잠깁니다.",
            Location = new Point(S(4), S(6)), AutoSize = true, ForeColor = Sub,
        });
        _txtKey.SetBounds(S(4), S(30), S(260), S(28));
        _txtKey.Font = new Font("맑은 고딕", 10.5f);
        _txtKey.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await FindAsync(); } };
        _cmbPeriod.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (var p in AdminMiscService.Periods) _cmbPeriod.Items.Add(p.Label);
        _cmbPeriod.SelectedIndex = 1;
        _cmbPeriod.SetBounds(S(272), S(31), S(110), S(28));
        _btnFind.Text = "🔍 찾기";
        _btnFind.FlatStyle = FlatStyle.Flat;
        _btnFind.BackColor = Accent;
        _btnFind.ForeColor = Color.White;
        _btnFind.FlatAppearance.BorderSize = 0;
        _btnFind.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
        _btnFind.SetBounds(S(390), S(29), S(110), S(32));
        _btnFind.Click += async (_, _) => await FindAsync();
        Controls.AddRange(new Control[] { _txtKey, _cmbPeriod, _btnFind });

        _lblSummary.Location = new Point(S(4), S(70));
        _lblSummary.AutoSize = true;
        _lblSummary.MaximumSize = new Size(S(1000), 0);
        _lblSummary.ForeColor = Navy;
        _lblSummary.Text = "찾을 매장을 넣어 주세요.";
        Controls.Add(_lblSummary);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        Dalvavel.UI.Forms.UiStyle.StyleGrid(_grid, S(28));   // 다른 관리 칸과 같은 표 모양
        foreach (var (header, width) in _spec.Columns)
            _grid.Columns[_grid.Columns.Add(header, header)].Width = S(width);
        Controls.Add(_grid);
        Resize += (_, _) => LayoutGrid();
        LayoutGrid();
    }

    private void LayoutGrid()
    {
        int top = Math.Max(S(100), _lblSummary.Bottom + S(10));
        _grid.SetBounds(S(4), top, Math.Max(S(200), ClientSize.Width - S(8)), Math.Max(S(100), ClientSize.Height - top - S(4)));
    }

    private async Task FindAsync()
    {
        string key = _txtKey.Text.Trim();
        if (key.Length == 0) { _lblSummary.Text = "아이디 · IP · MAC 중 하나를 넣어 주세요."; LayoutGrid(); return; }
        int gen = ++_generation;
        int days = AdminMiscService.Periods[Math.Max(0, _cmbPeriod.SelectedIndex)].Days;
        _btnFind.Enabled = false;
        _lblSummary.Text = "찾는 중…";
        try
        {
            var rows = await _svc.ListAsync(_spec, days, key, 300);
            if (gen != _generation || IsDisposed) return;
            _grid.Rows.Clear();
            foreach (var r in rows) _grid.Rows.Add(r.Cast<object>().ToArray());
            _lblSummary.Text = Summarize(rows);
        }
        catch (Exception ex)
        {
            if (!IsDisposed) _lblSummary.Text = "기록을 읽지 못했습니다: " + ex.Message;
        }
        finally
        {
            if (!IsDisposed) { _btnFind.Enabled = true; LayoutGrid(); }
        }
    }

    // 사유(세 번째 칸)별로 묶어 많은 순으로, 사유마다 할 일을 붙인다.
    private static string Summarize(List<string[]> rows)
    {
        if (rows.Count == 0) return "✅ 이 기간에 로그인 실패 기록이 없습니다 — 다른 아이디로 들어오려 했거나 망(인터넷) 문제일 수 있습니다.";
        var groups = rows.GroupBy(r => r.Length > 2 ? r[2] : "").OrderByDescending(g => g.Count()).ToList();
        var lines = new List<string> { $"🚫 실패 {rows.Count}건 · 마지막 {rows[0][1]}" };
        foreach (var g in groups.Take(5))
            lines.Add($"  · {(g.Key.Length > 0 ? g.Key : "(사유 없음)")} — {g.Count()}건{Advice(g.Key)}");
        return string.Join("\n", lines);
    }

    private static string Advice(string reason)
    {
        string r = reason ?? "";
        if (r.Contains("비밀번호")) return "  → 비밀번호 확인, 잠겼으면 비밀번호 초기화";
        if (r.Contains("잠")) return "  → 연속 실패로 잠김: 잠시 뒤 다시, 또는 비밀번호 초기화";
        if (r.Contains("MAC") || r.Contains("차단")) return "  → 인증차단 목록 확인";
        if (r.Contains("PC") || r.Contains("인증")) return "  → 인증 PC 초기화(하루 2번까지 매장이 직접)";
        if (r.Contains("정지") || r.Contains("off")) return "  → 사용정지 지점: 가맹점 관리에서 상태 확인";
        return "";
    }
}
