namespace Dalvavel.UI.Forms;

/// <summary>
/// 업그레이드가 끝난 지니 모델의 카드에 지도가 이미 들어 있어 넣지 않을 때 보이는 안내(모달).
/// mapDate 가 있으면 그 카드의 지도가 본사 보관본(마지막 지도)과 같다는 뜻이다.
/// </summary>
public sealed class GiniEolNoticeForm : Form
{
    private int Px(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>justInstalled: 방금 넣은 뒤의 안내면 true, 들어 있어 넣지 않는 안내면 false.</summary>
    public GiniEolNoticeForm(string? modelName, string mapDate, bool justInstalled)
    {
        mapDate = (mapDate ?? "").Trim();
        UiStyle.ApplyCardDialogStyle(this, new Size(Px(520), Px(300)));
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        int y = UiStyle.AddCardBand(this, "🗺", justInstalled ? "마지막 지도를 넣었습니다" : "지도가 이미 들어 있습니다", UiStyle.Success) + Px(18);
        int x = Px(28);

        var model = Fit(new Label
        {
            Text = (modelName ?? "").Trim(), Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
            BackColor = Color.White, Location = new Point(x, y), AutoSize = false, Size = new Size(Px(464), 0),
        });
        Controls.Add(model);
        y = model.Bottom + Px(12);

        string text = mapDate.Length > 0
            ? "이 메모리에는 마지막 지도(" + mapDate + ")가 들어 있습니다.\n더 새 지도는 나오지 않으니 그대로 쓰시면 됩니다."
            : "이 메모리에는 지도가 들어 있어 다시 넣지 않습니다.\n(마지막 지도인지는 확인하지 못했습니다)";
        var body = Fit(new Label
        {
            Text = text + "\n\n제조사가 이 모델의 지도 업그레이드를 끝냈습니다.",
            Font = new Font("맑은 고딕", 10f), ForeColor = UiStyle.TextBlack, BackColor = Color.White,
            Location = new Point(x, y), AutoSize = false, Size = new Size(Px(464), 0),
        });
        Controls.Add(body);
        y = body.Bottom + Px(20);

        int bw = Px(150), bh = Px(44);
        var ok = UiStyle.MakeCardButton("확  인", new Point((ClientSize.Width - bw) / 2, y), new Size(bw, bh), UiStyle.Accent);
        ok.Click += (_, _) => Close();
        Controls.Add(ok);
        AcceptButton = ok;
        ClientSize = new Size(ClientSize.Width, y + bh + Px(22));
    }

    // 글 높이에 맞춘다 — 줄바꿈한 높이를 재서 정한다(AutoSize 로는 Mono 에서 줄바꿈한 줄이 잘린다).
    private static Label Fit(Label l)
    {
        l.Height = TextRenderer.MeasureText(l.Text, l.Font, new Size(l.Width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4;
        return l;
    }
}
