using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 고객관리 -> '고객 통계' 창. 최근 12개월 고객을 달별로 세고 판매가·원가를 더한다 (등록일 기준).
/// </summary>
public class StatsForm : Form
{
    private readonly CustomerCrmService _svc;
    private readonly string? _scope;
    private readonly ListView _list;
    private readonly Label _status;

    private int S(int v) => (int)(v * this.CurrentDpi / 96.0);

    public StatsForm(CustomerCrmService svc, string? scopeAgency)
    {
        _svc = svc; _scope = scopeAgency;

        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; BackColor = Color.White; ShowInTaskbar = false;
        ClientSize = new Size(S(600), S(470));

        Controls.Add(new Label { Text = "대상: " + (_scope ?? "전체(본사)") + "  ·  최근 12개월 (등록일 기준)", Location = new Point(S(24), S(64)), AutoSize = true,
                                 Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(0, 90, 190), BackColor = Color.White });
        _list = new ListView { View = View.Details, FullRowSelect = true, GridLines = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                               Location = new Point(S(24), S(94)), Size = new Size(S(552), S(320)), Font = UiStyle.BaseFont };
        _list.Columns.Add("달", S(90));
        _list.Columns.Add("고객", S(70), HorizontalAlignment.Right);
        _list.Columns.Add("판매/설치", S(80), HorizontalAlignment.Right);
        _list.Columns.Add("업그레이드", S(80), HorizontalAlignment.Right);
        _list.Columns.Add("판매가 합", S(110), HorizontalAlignment.Right);
        _list.Columns.Add("원가 합", S(110), HorizontalAlignment.Right);
        Controls.Add(_list);
        _status = new Label { Text = "불러오는 중...", Location = new Point(S(24), S(428)), AutoSize = true, Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.White };
        Controls.Add(_status);

        UiStyle.ApplyCardChrome(this, "📊", "고객 통계");
        UiStyle.PinToMainBody(this);
        Load += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11);
        List<CrmCustomer> list;
        try { list = await _svc.ExportCustomersAsync(_scope, first, DateTime.Today); }
        catch (Exception ex) { _status.Text = "불러오지 못했습니다 - " + ex.Message; return; }
        if (IsDisposed) return;

        // 등록일을 못 읽는 고객은 달에 넣지 않고 따로 센다.
        var dated = list.Select(c => (ok: DateTime.TryParse(c.CuDate, out var d), d, c)).ToList();
        _list.Items.Clear();
        long sumPrice = 0, sumCost = 0;
        for (int m = 11; m >= 0; m--)
        {
            var from = first.AddMonths(m);
            var rows = dated.Where(x => x.ok && x.d >= from && x.d < from.AddMonths(1)).Select(x => x.c).ToList();
            long price = rows.Sum(c => (long)c.CuPrice), cost = rows.Sum(c => (long)c.CuCost);
            sumPrice += price; sumCost += cost;
            _list.Items.Add(new ListViewItem(new[]
            {
                from.ToString("yyyy-MM"), rows.Count.ToString(), rows.Count(c => c.OrderType == 3).ToString(),
                rows.Count(c => c.OrderType == 2).ToString(), price.ToString("N0"), cost.ToString("N0"),
            }));
        }
        int undated = dated.Count(x => !x.ok);
        _status.Text = $"합계 고객 {list.Count}명 · 판매가 {sumPrice:N0}원 · 원가 {sumCost:N0}원" + (undated > 0 ? $" (등록일 없는 {undated}명 포함)" : "");
    }
}
