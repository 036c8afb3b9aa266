using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 고객관리 -> '등급 관리' 창 (crm_admin).
/// 등급: 100 미만 권한 없음, 100~199 자기 대리점만, 200 이상 전체, 255 이상 게시판·자료실 관리.
/// 등급·대리점 칸을 고치고 [저장] 을 누르면 고친 줄만 저장한다.
/// </summary>
public class GradeAdminForm : Form
{
    private readonly CustomerCrmService _svc;
    private readonly Action<string> _log;
    private readonly DataGridView _grid;
    private readonly Label _status;
    private List<CustomerCrmService.AdminRow> _rows = new();

    private int S(int v) => (int)(v * this.CurrentDpi / 96.0);

    public GradeAdminForm(CustomerCrmService svc, Action<string> log)
    {
        _svc = svc; _log = log;

        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; BackColor = Color.White; ShowInTaskbar = false;
        ClientSize = new Size(S(640), S(480));

        _grid = new DataGridView
        {
            Location = new Point(S(20), S(62)), Size = new Size(S(600), S(340)), AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = UiStyle.BaseFont,
        };
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "아이디", ReadOnly = true, FillWeight = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "대리점", FillWeight = 140 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "등급", FillWeight = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "등록일", ReadOnly = true, FillWeight = 90 });
        Controls.Add(_grid);

        _status = new Label { Text = "100 자기 대리점 · 200 전체 · 255 관리", Location = new Point(S(20), S(424)), AutoSize = true, Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.White };
        Controls.Add(_status);

        var save = UiStyle.MakeCardButton("저장", new Point(S(480), S(414)), new Size(S(140), S(42)), UiStyle.Accent);
        save.Click += async (_, _) => await SaveAsync();
        Controls.Add(save);

        UiStyle.ApplyCardChrome(this, "🔑", "고객관리 등급");
        UiStyle.PinToMainBody(this);
        Load += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try { _rows = await _svc.ListAdminsAsync(); }
        catch (Exception ex) { _status.Text = "불러오지 못했습니다 - " + ex.Message; return; }
        if (IsDisposed) return;
        _grid.Rows.Clear();
        foreach (var a in _rows)
            _grid.Rows[_grid.Rows.Add(a.AdminId, a.Agency, a.Grade.ToString(), a.RegDate == DateTime.MinValue ? "" : a.RegDate.ToString("yyyy-MM-dd"))].Tag = a;
        _status.Text = $"{_rows.Count}명 · 100 자기 대리점 · 200 전체 · 255 관리";
    }

    private async Task SaveAsync()
    {
        _grid.EndEdit();
        int saved = 0;
        for (int i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
        {
            // Each row holds its admin in Tag, so a grid sorted by a column still saves the right
            // one.
            if (_grid.Rows[i].Tag is not CustomerCrmService.AdminRow a) continue;
            string agency = (_grid.Rows[i].Cells[1].Value?.ToString() ?? "").Trim();
            if (!int.TryParse(_grid.Rows[i].Cells[2].Value?.ToString(), out int grade) || grade < 0)
            {
                SettingsForm.ShowInfoCard(this, "안내", $"'{a.AdminId}' 의 등급은 숫자로 넣어 주세요.", UiStyle.Warning);
                return;
            }
            if (agency.Length == 0)
            {
                SettingsForm.ShowInfoCard(this, "안내", $"'{a.AdminId}' 의 대리점이 비어 있습니다.", UiStyle.Warning);
                return;
            }
            if (grade == a.Grade && agency == a.Agency) continue;
            try
            {
                if (await _svc.SetAdminAsync(a.Idx, grade, agency))
                {
                    saved++;
                    _log($"[고객관리] 등급 변경: {a.AdminId} {a.Grade}→{grade}, {a.Agency}→{agency}");
                }
            }
            catch (Exception ex) { SettingsForm.ShowInfoCard(this, "⚠  저장 실패", ex.Message, UiStyle.Danger); return; }
        }
        await LoadAsync();
        _status.Text = saved == 0 ? "고친 줄이 없습니다." : $"{saved}명 저장했습니다.";
    }
}
