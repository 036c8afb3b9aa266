using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 고객관리(CRM) 창 — 대리점 고객 목록·찾기, 새 고객/고치기/지우기, 올리기·받기·다시 올 손님·지운 고객.
/// scope 가 null 이면 전체 지점을 본다 (등급 200 이상). 메뉴 탭으로도, 창 전체를 덮어서도 뜬다.
/// </summary>
public class CustomerForm : Form
{
    private readonly CustomerCrmService _svc;
    private readonly Action<string> _log;
    private readonly string? _scope;
    private readonly int _adminIdx;
    private readonly string _agency;
    private readonly int _grade;

    private readonly TextBox _search;
    private readonly DataGridView _grid;
    private readonly Label _status;
    private List<CrmCustomer> _rows = new();

    /// <summary>한 번에 보여 줄 고객 수.</summary>
    private const int MaxRows = 500;

    private int S(int v) => (int)(v * this.CurrentDpi / 96.0);

    public CustomerForm(CustomerCrmService crm, Action<string> log, string? scope, int adminIdx, string agency, int grade,
                        bool showAdminLauncher = false)
    {
        _svc = crm; _log = log; _scope = scope; _adminIdx = adminIdx; _agency = agency ?? ""; _grade = grade;

        Text = "👤 고객관리";
        FormBorderStyle = FormBorderStyle.None;
        BackColor = UiStyle.Page;
        ClientSize = new Size(S(1000), S(640));
        StartPosition = FormStartPosition.Manual;

        // 머리줄: 제목, 찾기, 새 고객
        var top = new Panel { Dock = DockStyle.Top, Height = S(60), BackColor = UiStyle.Surface };
        top.Controls.Add(new Label
        {
            Text = "👤  고객관리  ·  " + (_scope ?? "전체(본사)"), AutoSize = true, Location = new Point(S(18), S(18)),
            Font = new Font("맑은 고딕", 12f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
        });
        _search = new TextBox { Location = new Point(S(330), S(17)), Width = S(260), Font = UiStyle.Body };
        _search.PlaceholderText = "이름·전화·차종·메모로 찾기";
        _search.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await LoadAsync(); } };
        top.Controls.Add(UiStyle.RoundCard(_search, 8, 4));
        var find = UiStyle.MakeSoftButton("🔍 찾기", new Point(S(606), S(12)), new Size(S(96), S(36)));
        find.Click += async (_, _) => await LoadAsync();
        top.Controls.Add(find);
        var add = UiStyle.MakeCardButton("＋ 새 고객", new Point(S(716), S(12)), new Size(S(120), S(36)), UiStyle.Accent);
        add.Click += (_, _) => StartNewCustomer();
        top.Controls.Add(add);

        // 도구줄: 고치기·지우기, 올리기·받기, 다시 올 손님, 지운 고객 (+ 창 전체로 떴을 때 관리 단추)
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = S(50), WrapContents = false, BackColor = UiStyle.Page, Padding = new Padding(S(12), S(7), 0, 0) };
        Button Tool(string t, Action a, Color? c = null)
        {
            var b = c is null ? UiStyle.MakeSoftButton(t, Point.Empty, new Size(S(104), S(34)))
                              : UiStyle.MakeCardButton(t, Point.Empty, new Size(S(104), S(34)), c.Value);
            b.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            b.Margin = new Padding(0, 0, S(6), 0);
            b.Click += (_, _) => a();
            tools.Controls.Add(b);
            return b;
        }
        Tool("✏ 고치기", () => { if (Selected() is { } c) EditCustomer(c); });
        Tool("🗑 지우기", () => { if (Selected() is { } c) _ = DeleteAsync(c); });
        Tool("⬆ 올리기", StartUpload);
        Tool("⬇ 받기", () => ShowTool(new CustomerDownloadForm(_svc, _log, _scope)));
        Tool("📞 다시 올 손님", () => ShowTool(new ComeBackForm(_svc, _log, _scope)));
        Tool("🗂 지운 고객", () => ShowTool(new DeletedCustomerForm(_svc, _log, _scope!, ActorName)));
        // 창 전체를 덮을 때는 메인 창 메뉴가 가려지므로 관리 단추를 여기 둔다 (탭으로 뜰 때는 없음).
        if (showAdminLauncher)
        {
            Tool("📊 고객 통계", () => ShowTool(new StatsForm(_svc, _scope)), UiStyle.TitleNavy);
            if (_grade >= 255) Tool("🔑 등급 관리", () => ShowTool(new GradeAdminForm(_svc, _log)), UiStyle.TitleNavy);
            Tool("✕ 닫기", Close, UiStyle.CancelGray);
        }

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = UiStyle.Surface, BorderStyle = BorderStyle.None, Font = UiStyle.BaseFont,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = S(32),
        };
        _grid.RowTemplate.Height = S(28);
        _grid.DefaultCellStyle.SelectionBackColor = UiStyle.SelectTint;
        _grid.DefaultCellStyle.SelectionForeColor = UiStyle.TextBlack;
        foreach (var (h, w) in new[] { ("등록일", 90), ("고객명", 90), ("전화", 110), ("차종", 100), ("내비", 130), ("구분", 80), ("판매가", 80), ("설치내역", 240) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && Selected() is { } c) EditCustomer(c); };

        _status = new Label { Dock = DockStyle.Bottom, Height = S(30), Font = UiStyle.Sub, ForeColor = UiStyle.SoftText,
                              Padding = new Padding(S(14), S(7), 0, 0), BackColor = UiStyle.Page };

        Controls.Add(_grid);
        Controls.Add(_status);
        Controls.Add(tools);
        Controls.Add(top);

        Load += async (_, _) => await LoadAsync();
    }

    /// <summary>지운 고객 기록에 남길 이름 — 대리점 이름과 관리 번호.</summary>
    private string ActorName => $"{_agency}#{_adminIdx}";

    private CrmCustomer? Selected()
    {
        int i = _grid.CurrentRow?.Index ?? -1;
        return i >= 0 && i < _rows.Count ? _rows[i] : null;
    }

    private async Task LoadAsync()
    {
        _status.Text = "불러오는 중...";
        try { _rows = await _svc.SearchCustomersAsync(_scope, _search.Text, MaxRows); }
        catch (Exception ex)
        {
            _status.Text = "불러오지 못했습니다 - " + ex.Message;
            _log($"[고객관리] 고객 목록 조회 실패: {ex.Message}");
            return;
        }
        if (IsDisposed) return;
        _grid.Rows.Clear();
        foreach (var c in _rows)
            _grid.Rows.Add(c.CuDate, c.CuName, c.CuPhone, c.CuCarKind, (c.CuNaviCom + " " + c.CuNaviModel).Trim(),
                CustomerDownloadForm.OrderOf(c.OrderType), c.CuPrice > 0 ? c.CuPrice.ToString("N0") : "",
                c.CuMemo.Replace("\r", " ").Replace("\n", " "));
        _status.Text = $"고객 {_rows.Count}명" + (_rows.Count >= MaxRows ? $" (최근 {MaxRows}명까지 - 찾기로 좁혀 보세요)" : "");
    }

    /// <summary>새 고객 입력을 연다 (첫 손님 안내에서 '새 고객' 을 고르면 불린다).</summary>
    public void StartNewCustomer() => EditCustomer(new CrmCustomer { CuDate = DateTime.Today.ToString("yyyy-MM-dd"), CstType = 1 });

    /// <summary>고객 목록 파일 올리기 창을 연다 (첫 손님 안내에서 '올리기' 를 고르면 불린다).</summary>
    public void StartUpload()
    {
        var f = new CustomerUploadForm(_svc, _log, _agency);
        f.FormClosed += async (_, _) => { if (!IsDisposed && f.Imported > 0) await LoadAsync(); };
        ShowTool(f);
    }

    private void ShowTool(Form f)
    {
        // 탭으로 떠 있으면 맨 위 창(메인 창)을 주인으로 삼는다.
        try { f.Show(TopLevelControl as Form ?? this); }
        catch { f.Show(); }
    }

    private void EditCustomer(CrmCustomer c)
    {
        using var dlg = new Form
        {
            Text = c.Idx == 0 ? "👤 새 고객" : "👤 고객 고치기", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false,
            MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, BackColor = UiStyle.Surface,
            ClientSize = new Size(S(560), S(520)), Font = UiStyle.BaseFont, ShowInTaskbar = false,
        };
        int y = 16;
        TextBox Field(string label, string value, int x = 0, int w = 400, int h = 0)
        {
            // x 가 있으면 같은 줄 오른쪽 칸 (글 310, 칸 370).
            dlg.Controls.Add(new Label { Text = label, Location = new Point(S(x == 0 ? 20 : 110 + x), S(y + 4)), AutoSize = true, ForeColor = UiStyle.TextGray });
            var t = new TextBox { Text = value, Location = new Point(S(x == 0 ? 120 : 170 + x), S(y)), Width = S(w), Multiline = h > 0, Height = h > 0 ? S(h) : 0,
                                  ScrollBars = h > 0 ? ScrollBars.Vertical : ScrollBars.None };
            dlg.Controls.Add(t);
            return t;
        }
        ComboBox Pick(string label, Func<int, string> text, int count, int value)
        {
            dlg.Controls.Add(new Label { Text = label, Location = new Point(S(20), S(y + 4)), AutoSize = true, ForeColor = UiStyle.TextGray });
            var cb = new ComboBox { Location = new Point(S(120), S(y)), Width = S(180), DropDownStyle = ComboBoxStyle.DropDownList };
            for (int i = 0; i < count; i++) cb.Items.Add(i == 0 ? "(없음)" : text(i));
            cb.SelectedIndex = value >= 0 && value < count ? value : 0;
            dlg.Controls.Add(cb);
            return cb;
        }
        var name = Field("고객명", c.CuName, w: 180); var phone = Field("전화", c.CuPhone, 200, 160); y += 34;
        var email = Field("이메일", c.CuEmail); y += 34;
        var addr1 = Field("주소", c.CuAddr1); y += 34;
        var addr2 = Field("상세주소", c.CuAddr2); y += 34;
        var birth = Field("생년월일", c.CuBirth, w: 180); var car = Field("차종", c.CuCarKind, 200, 160); y += 34;
        var ncom = Field("내비제조사", c.CuNaviCom, w: 180); var nmodel = Field("내비모델", c.CuNaviModel, 200, 160); y += 34;
        var order = Pick("구분", CustomerDownloadForm.OrderOf, 4, c.OrderType); y += 34;
        var cst = Pick("고객구분", CustomerDownloadForm.CstOf, 3, c.CstType); y += 34;
        var cost = Field("원가", c.CuCost.ToString(), w: 180); var price = Field("판매가", c.CuPrice.ToString(), 200, 160); y += 34;
        var date = Field("등록일", c.CuDate, w: 180); y += 34;
        var memo = Field("설치내역", c.CuMemo, h: 70); y += 84;

        var ok = UiStyle.MakeCardButton("저장", new Point(S(300), S(y)), new Size(S(110), S(38)), UiStyle.Accent);
        var cancel = UiStyle.MakeSoftButton("취소", new Point(S(420), S(y)), new Size(S(110), S(38)));
        cancel.Click += (_, _) => dlg.Close();
        ok.Click += async (_, _) =>
        {
            if (name.Text.Trim().Length == 0 && phone.Text.Trim().Length == 0)
            {
                SettingsForm.ShowInfoCard(dlg, "안내", "고객명이나 전화 중 하나는 넣어 주세요.", UiStyle.Warning);
                return;
            }
            // 금액은 숫자만 읽는다 (쉼표·'원' 은 뺀다). 못 읽으면 0.
            static int Money(string s) => int.TryParse(new string((s ?? "").Where(char.IsDigit).ToArray()), out var v) ? v : 0;
            c.CuName = name.Text.Trim(); c.CuPhone = phone.Text.Trim(); c.CuEmail = email.Text.Trim();
            c.CuAddr1 = addr1.Text.Trim(); c.CuAddr2 = addr2.Text.Trim(); c.CuBirth = birth.Text.Trim();
            c.CuCarKind = car.Text.Trim(); c.CuNaviCom = ncom.Text.Trim(); c.CuNaviModel = nmodel.Text.Trim();
            c.OrderType = order.SelectedIndex; c.CstType = cst.SelectedIndex;
            c.CuCost = Money(cost.Text); c.CuPrice = Money(price.Text); c.CuDate = date.Text.Trim(); c.CuMemo = memo.Text;
            ok.Enabled = false;
            try
            {
                bool isNew = c.Idx == 0;
                if (!await _svc.SaveCustomerAsync(c, _agency, _scope))
                {
                    SettingsForm.ShowInfoCard(dlg, "⚠  저장 실패", "고객을 저장하지 못했습니다.", UiStyle.Danger);
                    ok.Enabled = true;
                    return;
                }
                _log($"[고객관리] 고객 {(isNew ? "등록" : "수정")}: {c.CuName} {c.CuPhone}");
                dlg.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                SettingsForm.ShowInfoCard(dlg, "⚠  저장 실패", ex.Message, UiStyle.Danger);
                ok.Enabled = true;
            }
        };
        dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
        dlg.ClientSize = new Size(S(560), S(y + 56));
        if (dlg.ShowDialog(this) == DialogResult.OK) _ = LoadAsync();
    }

    private async Task DeleteAsync(CrmCustomer c)
    {
        if (MessageBox.Show(this, $"'{c.CuName} {c.CuPhone}' 고객을 지울까요?\n지운 고객은 [지운 고객] 에서 되살릴 수 있습니다.",
                "고객 지우기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try
        {
            if (await _svc.DeleteCustomerAsync(c.Idx, ActorName, _scope))
            {
                _log($"[고객관리] 고객 지움: {c.CuName} {c.CuPhone}");
                await LoadAsync();
            }
            else SettingsForm.ShowInfoCard(this, "⚠  지우기 실패", "고객을 지우지 못했습니다.", UiStyle.Danger);
        }
        catch (Exception ex) { SettingsForm.ShowInfoCard(this, "⚠  지우기 실패", ex.Message, UiStyle.Danger); }
    }
}
