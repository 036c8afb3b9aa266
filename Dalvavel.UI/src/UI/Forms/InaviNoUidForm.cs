namespace Dalvavel.UI.Forms;

/// <summary>
/// 아이나비 지도는 있는데 기기 식별 파일(Device.uid)이 없는 카드의 복구 안내(모달).
/// Choice: 1 = 기기에 적힌 모델명으로 찾기(TypedModel), 2 = 기기에 꽂아 한 번 켠 뒤 다시 꽂기,
/// 3 = VX830·VN870 신형 카드, 4 = VX820(카네비), 5 = G820P(리드아이) — 3~5 는 2D 카드에만 보인다.
/// 그냥 닫으면 0.
/// </summary>
public sealed class InaviNoUidForm : Form
{
    /// <summary>고른 길(위 설명), 고르지 않고 닫으면 0.</summary>
    public int Choice { get; private set; }

    /// <summary>기기에 적힌 모델명 칸에 넣은 글(앞뒤 공백 뺌, 없으면 "").</summary>
    public string TypedModel { get; private set; } = "";

    private int Px(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>cardHint 는 카드에서 읽은 갈래(말풍선 힌트로만 보인다), isInavi3dCard 는 3D 카드인가.</summary>
    public InaviNoUidForm(string cardHint, bool isInavi3dCard)
    {
        UiStyle.ApplyCardDialogStyle(this, new Size(Px(560), Px(420)));
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        int y = UiStyle.AddCardBand(this, "🔎", "아이나비 기기 식별 파일이 없습니다", UiStyle.Warning) + Px(16);
        int x = Px(28), w = ClientSize.Width - x * 2;

        var lead = Fit(new Label
        {
            Text = (isInavi3dCard ? "아이나비 3D" : "아이나비") + " 지도는 있는데 기기 식별 파일(Device.uid)이 없어 어떤 기기인지 알 수 없습니다.\n"
                 + "기기에 꽂아 한 번 켜면 다시 생깁니다. 지금 진행하시려면 기기에 적힌 모델명을 넣어 주세요.",
            Font = new Font("맑은 고딕", 10f), ForeColor = UiStyle.TextBlack, BackColor = Color.White,
            Location = new Point(x, y), AutoSize = false, Size = new Size(w, 0),
        });
        Controls.Add(lead);
        y = lead.Bottom + Px(8);
        string hint = (cardHint ?? "").Trim();
        if (hint.Length > 0)
        {
            var h = Fit(new Label
            {
                Text = "💬 카드에서 읽은 갈래: " + hint, Font = new Font("맑은 고딕", 9f), ForeColor = UiStyle.SoftText,
                BackColor = Color.White, Location = new Point(x, y), AutoSize = false, Size = new Size(w, 0),
            });
            Controls.Add(h);
            y = h.Bottom + Px(6);
        }
        y += Px(8);

        Controls.Add(new Label
        {
            Text = "기기에 적힌 모델명", Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
            BackColor = Color.White, Location = new Point(x, y), AutoSize = true,
        });
        y += Px(22);
        int bw = Px(150), bh = Px(40);
        var model = new TextBox { Font = new Font("맑은 고딕", 10.5f), BorderStyle = BorderStyle.None };
        Controls.Add(UiStyle.RoundField(model, new Point(x, y), new Size(w - bw - Px(8), bh), radius: 9));
        var find = UiStyle.MakeCardButton("모델명으로 찾기", new Point(x + w - bw, y), new Size(bw, bh), UiStyle.Accent);
        find.Click += (_, _) => Pick(1, model.Text);
        Controls.Add(find);
        AcceptButton = find;
        y += bh + Px(18);

        if (!isInavi3dCard)
        {
            Controls.Add(new Label
            {
                Text = "이 기기라면 바로 고르세요", Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
                BackColor = Color.White, Location = new Point(x, y), AutoSize = true,
            });
            y += Px(24);
            int qw = (w - Px(16)) / 3;
            (string Text, int Choice)[] quick = { ("VX830 · VN870 신형", 3), ("VX820 카네비", 4), ("G820P 리드아이", 5) };
            for (int i = 0; i < quick.Length; i++)
            {
                int c = quick[i].Choice;
                var b = UiStyle.MakeSoftButton(quick[i].Text, new Point(x + i * (qw + Px(8)), y), new Size(qw, bh));
                b.Click += (_, _) => Pick(c, model.Text);
                Controls.Add(b);
            }
            y += bh + Px(18);
        }

        var later = UiStyle.MakeSoftButton("기기에 꽂아 켠 뒤 다시 꽂기", new Point(x + w - Px(240), y), new Size(Px(240), bh));
        later.Click += (_, _) => Pick(2, model.Text);
        Controls.Add(later);
        ClientSize = new Size(ClientSize.Width, y + bh + Px(22));
        Shown += (_, _) => model.Focus();
    }

    private void Pick(int choice, string typed)
    {
        Choice = choice;
        TypedModel = (typed ?? "").Trim();
        Close();
    }

    // 글 높이에 맞춘다 — 줄바꿈한 높이를 재서 정한다(AutoSize 로는 Mono 에서 줄바꿈한 줄이 잘린다).
    private static Label Fit(Label l)
    {
        l.Height = TextRenderer.MeasureText(l.Text, l.Font, new Size(l.Width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4;
        return l;
    }
}
