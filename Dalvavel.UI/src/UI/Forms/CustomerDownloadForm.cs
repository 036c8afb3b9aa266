/*
 * Lets the user pick a registration-date range, or all dates, and saves the matching customers as
 * a UTF-8 CSV file. The borderless form is pinned to the main body through
 * `UiStyle.PinToMainBody`. `SaveAsync` queries `CustomerCrmService.ExportCustomersAsync` for the
 * account's scope. It stops early on failure or an empty result, then asks for a file name, writes
 * 15 columns per customer and opens the file.
 */
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 고객관리 -> '고객 데이터 받기' 창.
/// 기간(등록일)을 골라 고객 데이터를 읽어 CSV(엑셀 열림)로 저장.
/// </summary>
public class CustomerDownloadForm : Form
{
    private readonly CustomerCrmService _svc;
    private readonly Action<string> _log;
    private readonly string? _scope;
    private readonly string _scopeLabel;

    /// <summary>
    /// The date pickers start at one year ago and today; checking "전체 기간" disables both.
    /// </summary>
    private readonly DateTimePicker _from, _to;
    private readonly CheckBox _all;
    private readonly Label _status;

    /// <summary>
    /// Scales 96-DPI layout numbers to the form's DPI; for example, at 120 DPI `S(520)` is 650.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96.0);

    public CustomerDownloadForm(CustomerCrmService svc, Action<string> log, string? scopeAgency)
    {
        _svc = svc; _log = log; _scope = scopeAgency;
        _scopeLabel = scopeAgency ?? "전체(본사)";

        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; BackColor = Color.White; ShowInTaskbar = false;
        ClientSize = new Size(S(520), S(210));

        void L(string t, int x, int y, Font f, Color c) =>
            Controls.Add(new Label { Text = t, Location = new Point(S(x), S(y)), AutoSize = true, Font = f, ForeColor = c, BackColor = Color.White });

        var bold = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        L("대상: " + _scopeLabel, 24, 66, bold, Color.FromArgb(0, 90, 190));
        L("기간(등록일)", 24, 104, bold, Color.FromArgb(70, 80, 95));

        _from = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(S(120), S(100)), Size = new Size(S(120), S(26)), Font = new Font("맑은 고딕", 9.5f), Value = DateTime.Today.AddYears(-1) };
        L("~", 248, 104, new Font("맑은 고딕", 10f), Color.FromArgb(110, 120, 135));
        _to = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(S(268), S(100)), Size = new Size(S(120), S(26)), Font = new Font("맑은 고딕", 9.5f), Value = DateTime.Today };
        Controls.Add(UiStyle.RoundCard(UiStyle.RoundCard(_from, 8), 8, 3));
        Controls.Add(UiStyle.RoundCard(UiStyle.RoundCard(_to, 8), 8, 3));

        _all = new CheckBox { Text = "전체 기간", Location = new Point(S(404), S(102)), AutoSize = true, Font = new Font("맑은 고딕", 9.5f), BackColor = Color.White };
        _all.CheckedChanged += (_, _) => { _from.Enabled = _to.Enabled = !_all.Checked; };
        Controls.Add(_all);

        _status = new Label { Text = "기간을 정하고 [엑셀 받기]를 누르세요.", Location = new Point(S(24), S(150)), AutoSize = true, Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.White };
        Controls.Add(_status);

        var go = UiStyle.MakeCardButton("⬇  엑셀 받기", new Point(S(330), S(150)), new Size(S(160), S(44)), UiStyle.Accent);
        go.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
        go.Click += async (_, _) => await SaveAsync();
        Controls.Add(go);

        UiStyle.ApplyCardChrome(this, "⬇", "고객 데이터 받기");
        UiStyle.PinToMainBody(this);
    }

    private async Task SaveAsync()
    {
        // When "all dates" is checked, both bounds are null, so the service receives no range.
        DateTime? from = _all.Checked ? null : _from.Value.Date;
        DateTime? to = _all.Checked ? null : _to.Value.Date;
        if (from != null && to != null && from > to) { (from, to) = (to, from); } // 거꾸로 골라도 빈 결과가 나오지 않게.

        _status.Text = "조회 중...";
        List<CrmCustomer> list;
        // A failed query shows an error card and ends here, before any save dialog opens.
        try { list = await _svc.ExportCustomersAsync(_scope, from, to); }
        catch (Exception ex) { _status.Text = "조회 실패"; SettingsForm.ShowInfoCard(this, "⚠  조회 실패", ex.Message, UiStyle.Danger); return; }

        // An empty result also ends here, so no empty file is ever written.
        if (list.Count == 0) { _status.Text = "해당 기간 고객 없음"; SettingsForm.ShowInfoCard(this, "안내", "해당 기간에 받을 고객이 없습니다.", UiStyle.Warning); return; }

        // This label goes into both the file name and the log line, for example "전체", or two
        // yyyyMMdd dates joined by a dash.
        var range = _all.Checked ? "전체" : $"{from:yyyyMMdd}-{to:yyyyMMdd}";
        using var sfd = new SaveFileDialog
        {
            Title = "고객 데이터 엑셀(CSV) 저장",
            Filter = "엑셀 CSV 파일 (*.csv)|*.csv",
            FileName = $"고객데이터_{_scopeLabel}_{range}.csv"
        };
        if (sfd.ShowDialog(this) != DialogResult.OK) { _status.Text = "취소됨"; return; }

        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("고객명,전화,이메일,주소,생년월일,차종,내비제조사,내비모델,맵,구분,고객구분,원가,판매가,설치내역,등록일");
            foreach (var c in list)
            {
                // The order of these 15 values must match the header line above. Map, order type
                // and customer type are written as labels, not codes.
                var fields = new[]
                {
                    c.CuName, c.CuPhone, c.CuEmail, c.CuAddr1, c.CuBirth, c.CuCarKind, c.CuNaviCom, c.CuNaviModel,
                    CustomerCrmService.MapLabel(c.CuNaviMap), OrderOf(c.OrderType), CstOf(c.CstType),
                    c.CuCost.ToString(), c.CuPrice.ToString(), c.CuMemo, c.CuDate
                };
                sb.AppendLine(string.Join(",", fields.Select(Csv)));
            }
            // UTF-8 + BOM: 엑셀(한글) 호환.
            File.WriteAllText(sfd.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            _log($"[고객관리] 고객 {list.Count}건 엑셀 저장({range}): {sfd.FileName}");
            _status.Text = $"완료 - {list.Count}건 저장";
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true }); } catch { /* */ }
        }
        catch (Exception ex)
        {
            _status.Text = "저장 실패";
            SettingsForm.ShowInfoCard(this, "⚠  저장 실패", ex.Message, UiStyle.Danger);
        }
    }

    private static string Csv(string? s)
    {
        s ??= "";
        // Quotes a field containing a comma, quote, CR or LF and doubles inner quotes; unlike
        // `ComeBackForm.Csv`, it keeps line breaks inside the quoted field.
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    private static readonly (int, string)[] Orders = { (0, ""), (1, "A/S"), (2, "업그레이드"), (3, "판매/설치") };
    private static readonly (int, string)[] Csts = { (0, ""), (1, "내방고객"), (2, "택배고객") };
    /// <summary>
    /// `Array.Find` returns the default tuple (0, null) when no code matches, so `?? ""` yields an
    /// empty label; for example, `OrderOf(5)` gives "".
    /// </summary>
    internal static string OrderOf(int c) => Array.Find(Orders, o => o.Item1 == c).Item2 ?? "";
    internal static string CstOf(int c) => Array.Find(Csts, o => o.Item1 == c).Item2 ?? "";
}
