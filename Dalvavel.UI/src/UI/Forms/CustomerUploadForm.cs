using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 고객관리 -> '고객 올리기' 창.
/// '고객 받기'(CustomerDownloadForm) 가 쓰는 CSV(15칸, UTF-8) 를 읽어 이 대리점 고객으로 넣는다.
/// </summary>
public class CustomerUploadForm : Form
{
    private readonly CustomerCrmService _svc;
    private readonly Action<string> _log;
    private readonly string _agency;

    private readonly Label _file, _status;
    private readonly Button _go;
    private List<CrmCustomer> _parsed = new();

    /// <summary>이 창에서 넣은 고객 수 (닫은 뒤 목록을 다시 읽을지).</summary>
    public int Imported { get; private set; }

    private int S(int v) => (int)(v * this.CurrentDpi / 96.0);

    public CustomerUploadForm(CustomerCrmService svc, Action<string> log, string agency)
    {
        _svc = svc; _log = log; _agency = agency ?? "";

        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; BackColor = Color.White; ShowInTaskbar = false;
        ClientSize = new Size(S(520), S(230));

        var bold = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        Controls.Add(new Label { Text = "넣을 곳: " + _agency, Location = new Point(S(24), S(66)), AutoSize = true, Font = bold, ForeColor = Color.FromArgb(0, 90, 190), BackColor = Color.White });
        _file = new Label { Text = "고객 파일(CSV)을 고르세요.\n[고객 받기] 로 받은 파일과 같은 모양입니다.", Location = new Point(S(24), S(100)), Size = new Size(S(330), S(40)), Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(70, 80, 95), BackColor = Color.White };
        Controls.Add(_file);
        var pick = UiStyle.MakeSoftButton("📂 파일 고르기", new Point(S(364), S(96)), new Size(S(130), S(38)));
        pick.Click += (_, _) => PickFile();
        Controls.Add(pick);

        _status = new Label { Text = "", Location = new Point(S(24), S(170)), AutoSize = true, Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.White };
        Controls.Add(_status);

        _go = UiStyle.MakeCardButton("⬆  올리기", new Point(S(334), S(166)), new Size(S(160), S(44)), UiStyle.Accent);
        _go.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
        _go.Enabled = false;
        _go.Click += async (_, _) => await ImportAsync();
        Controls.Add(_go);

        UiStyle.ApplyCardChrome(this, "⬆", "고객 올리기");
        UiStyle.PinToMainBody(this);
    }

    private void PickFile()
    {
        using var ofd = new OpenFileDialog { Title = "고객 데이터 파일 열기", Filter = "엑셀 CSV 파일 (*.csv)|*.csv|모든 파일 (*.*)|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _parsed = Parse(File.ReadAllText(ofd.FileName, System.Text.Encoding.UTF8));
            _file.Text = Path.GetFileName(ofd.FileName);
            _status.Text = _parsed.Count == 0 ? "읽을 고객이 없습니다." : $"고객 {_parsed.Count}명을 읽었습니다.";
            _go.Enabled = _parsed.Count > 0;
        }
        catch (Exception ex)
        {
            _parsed = new(); _go.Enabled = false;
            SettingsForm.ShowInfoCard(this, "⚠  파일을 읽지 못했습니다", ex.Message, UiStyle.Danger);
        }
    }

    private async Task ImportAsync()
    {
        _go.Enabled = false;
        int ok = 0, fail = 0;
        foreach (var c in _parsed)
        {
            try { if (await _svc.SaveCustomerAsync(c, _agency, _agency)) ok++; else fail++; }
            catch { fail++; }
            _status.Text = $"올리는 중... {ok + fail}/{_parsed.Count}";
        }
        Imported += ok;
        _log($"[고객관리] 고객 파일 올리기: {ok}명 넣음" + (fail > 0 ? $", {fail}명 실패" : "") + $" ({_agency})");
        _status.Text = $"완료 - {ok}명 넣음" + (fail > 0 ? $", {fail}명 실패" : "");
        _parsed = new();
    }

    /// <summary>
    /// CustomerDownloadForm 이 쓰는 CSV 를 읽는다: 머리줄 한 줄 뒤 15칸
    /// (고객명,전화,이메일,주소,생년월일,차종,내비제조사,내비모델,맵,구분,고객구분,원가,판매가,설치내역,등록일).
    /// 따옴표 안의 쉼표·줄바꿈은 한 칸으로 읽는다. 고객명·전화가 다 빈 줄은 뺀다.
    /// </summary>
    internal static List<CrmCustomer> Parse(string text)
    {
        var list = new List<CrmCustomer>();
        var rows = ReadCsv(text ?? "");
        foreach (var f in rows.Skip(1))
        {
            if (f.Count < 15) continue;
            if (f[0].Trim().Length == 0 && f[1].Trim().Length == 0) continue;
            list.Add(new CrmCustomer
            {
                CuName = f[0].Trim(), CuPhone = f[1].Trim(), CuEmail = f[2].Trim(), CuAddr1 = f[3].Trim(), CuBirth = f[4].Trim(),
                CuCarKind = f[5].Trim(), CuNaviCom = f[6].Trim(), CuNaviModel = f[7].Trim(),
                CuNaviMap = Code(f[8], CustomerCrmService.MapLabel, 3), OrderType = Code(f[9], CustomerDownloadForm.OrderOf, 4),
                CstType = Code(f[10], CustomerDownloadForm.CstOf, 3),
                CuCost = Money(f[11]), CuPrice = Money(f[12]), CuMemo = f[13], CuDate = f[14].Trim(),
            });
        }
        return list;
    }

    // 글 → 코드 (받기에서 쓴 글과 같은 코드). 모르는 글은 0.
    private static int Code(string label, Func<int, string> text, int count)
    {
        label = (label ?? "").Trim();
        for (int i = 1; i < count; i++) if (text(i) == label) return i;
        return 0;
    }

    private static int Money(string s) => int.TryParse(new string((s ?? "").Where(char.IsDigit).ToArray()), out var v) ? v : 0;

    private static List<List<string>> ReadCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\r') { }
            else if (ch == '\n') { row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = new List<string>(); }
            else cell.Append(ch);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }
}
