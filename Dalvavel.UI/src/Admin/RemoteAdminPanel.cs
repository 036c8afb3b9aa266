using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
/// 🖥 원격지원 — 상시 접속을 켠 지점(대리점 계정은 자기 대리점 지점만)을 켜짐/꺼짐·마지막 신호와 함께 보여 주고,
/// [연결 창 열기]로 RemoteConnectWindow 를 띄운다.
/// </summary>
public sealed class RemoteAdminPanel : Panel
{
    int Dpi => this.CurrentDpi;

    private static readonly Color Sub = Color.FromArgb(110, 120, 135);
    private static readonly Color Accent = Color.FromArgb(0, 112, 192);
    private static readonly Color Green = Color.FromArgb(46, 160, 90);

    private readonly string _grant;
    private readonly string _scopeAd;
    private readonly RemoteAccessService _access = new(null);
    private readonly Label _lblStatus = new();
    private readonly DataGridView _grid = new();
    private readonly Button _btnConnect = new();
    private readonly Button _btnRefresh = new();
    private int _generation;

    private int S(int v) => (int)(v * Dpi / 96f);

    public RemoteAdminPanel(string grant)
    {
        _grant = grant ?? "";
        _scopeAd = AgencyAdminForm.AgencyOf(_grant);
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);

        Controls.Add(new Label
        {
            Text = "상시 접속을 켜 둔 지점입니다. 3분 안에 신호가 온 곳은 켜짐입니다. 접속코드로 들어가려면 [연결 창 열기].",
            Location = new Point(S(4), S(10)), AutoSize = true, ForeColor = Sub,
        });
        _lblStatus.Location = new Point(S(4), S(32));
        _lblStatus.AutoSize = true;
        _lblStatus.ForeColor = Sub;
        Controls.Add(_lblStatus);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        UiStyle.StyleGrid(_grid, S(28));   // 다른 관리 칸과 같은 표 모양
        _grid.Columns.Add("on", "상태");
        _grid.Columns.Add("name", "지점명");
        _grid.Columns.Add("id", "아이디");
        _grid.Columns.Add("seen", "마지막 신호");
        _grid.Columns["on"].Width = S(80);
        _grid.Columns["name"].Width = S(240);
        _grid.Columns["id"].Width = S(140);
        _grid.Columns["seen"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        Controls.Add(_grid);

        _btnConnect.Text = "🖥  연결 창 열기";
        _btnConnect.FlatStyle = FlatStyle.Flat;
        _btnConnect.BackColor = Accent;
        _btnConnect.ForeColor = Color.White;
        _btnConnect.FlatAppearance.BorderSize = 0;
        _btnConnect.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnConnect.Click += (_, _) => new RemoteConnectWindow(_grant).Show(FindForm());
        _btnRefresh.Text = "🔄  새로고침";
        _btnRefresh.FlatStyle = FlatStyle.Flat;
        _btnRefresh.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        _btnRefresh.Click += async (_, _) => await LoadAsync();
        Controls.Add(_btnConnect);
        Controls.Add(_btnRefresh);

        Resize += (_, _) => LayoutParts();
        LayoutParts();
        HandleCreated += async (_, _) => await LoadAsync();
    }

    private void LayoutParts()
    {
        int bh = S(44), by = ClientSize.Height - bh - S(6);
        _btnConnect.SetBounds(S(4), by, S(180), bh);
        _btnRefresh.SetBounds(S(192), by, S(140), bh);
        _grid.SetBounds(S(4), S(56), Math.Max(S(200), ClientSize.Width - S(8)), Math.Max(S(100), by - S(62)));
    }

    private async Task LoadAsync()
    {
        int gen = ++_generation;
        _lblStatus.Text = "불러오는 중…";
        try
        {
            var list = await _access.ListAsync(_scopeAd);
            if (gen != _generation || IsDisposed) return;
            _grid.Rows.Clear();
            foreach (var b in list)
            {
                int i = _grid.Rows.Add(b.Online ? "● 켜짐" : "○ 꺼짐", b.BranchName, b.BranchId,
                    b.LastSeen == default ? "" : b.LastSeen.ToString("yyyy-MM-dd HH:mm:ss"));
                _grid.Rows[i].Cells[0].Style.ForeColor = b.Online ? Green : Sub;
            }
            _lblStatus.Text = $"{list.Count}곳 · 켜짐 {list.Count(b => b.Online)}곳";
        }
        catch (Exception ex)
        {
            if (!IsDisposed) _lblStatus.Text = "목록을 읽지 못했습니다: " + ex.Message;
        }
    }
}
