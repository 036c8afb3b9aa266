namespace Dalvavel.UI.Forms;

/// <summary>
/// 아이나비 3D 제품 등록 방식이 바뀌어 홈페이지(아이나비 화면)로 등록하게 하는 안내 — 두 화면.
/// 1화면: 바뀐 점과 고를 길(등록하러 가기 · 안전운행 자료만 · 나중에), 2화면: 등록하는 순서와 [아이나비 열기] · [나중에].
/// 창을 그냥 닫으면 Later.
/// </summary>
internal static class Inavi3dGuideForm
{
    public static Inavi3dGuideChoice ShowFor(IWin32Window? owner, string what)
    {
        int dpi = (owner as Control)?.CurrentDpi ?? 96;
        int Sc(int v) => (int)(v * dpi / 96f);

        var choice = Inavi3dGuideChoice.Later;
        using var dlg = UiStyle.MakeCardDialog(new Size(Sc(560), Sc(360)));
        int top = UiStyle.AddCardBand(dlg, "📝", "아이나비 3D 제품 등록 방식이 바뀌었습니다", UiStyle.Accent);
        // 두 화면은 띠 아래 패널 — 창 테두리 선을 덮지 않게 가장자리에서 inset 만큼 띄운다.
        int inset = Sc(3), x = Sc(28) - inset, w = dlg.ClientSize.Width - Sc(28) * 2;
        int bh = Sc(44), by = dlg.ClientSize.Height - bh - Sc(22);

        Panel Page()
        {
            var p = new Panel { Location = new Point(inset, top), Size = new Size(dlg.ClientSize.Width - inset * 2, dlg.ClientSize.Height - top - inset), BackColor = Color.White };
            dlg.Controls.Add(p);
            return p;
        }
        Label Para(Panel p, string text, int y, bool bold = false)
        {
            var l = Fit(new Label
            {
                Text = text, Font = new Font("맑은 고딕", bold ? 10.5f : 10f, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = bold ? UiStyle.TitleNavy : UiStyle.TextBlack, BackColor = Color.White,
                Location = new Point(x, y), AutoSize = false, Size = new Size(w, 0),
            });
            p.Controls.Add(l);
            return l;
        }
        Button Btn(Panel p, string text, int right, int bw, Color? color, Action click)
        {
            var b = color is Color c
                ? UiStyle.MakeCardButton(text, new Point(right - bw, by - top), new Size(bw, bh), c)
                : UiStyle.MakeSoftButton(text, new Point(right - bw, by - top), new Size(bw, bh));
            b.Click += (_, _) => click();
            p.Controls.Add(b);
            return b;
        }

        // 1화면
        var one = Page();
        var l1 = Para(one, (what ?? "").Trim(), Sc(18), true);
        Para(one, "이 기기는 이제 맵토리에서 바로 등록해 드릴 수 없습니다.\n"
                + "아이나비 화면에서 고객님 아이나비 계정으로 직접 등록하시면\n지도 업데이트까지 이어서 진행됩니다.\n\n"
                + "지금 등록하기 어려우면 안전운행 자료만 넣을 수도 있습니다.", l1.Bottom + Sc(12));
        int right = dlg.ClientSize.Width - Sc(28) - inset;
        var two = Page();
        two.Visible = false;
        Btn(one, "나중에", right, Sc(110), null, () => { choice = Inavi3dGuideChoice.Skip; dlg.Close(); });
        Btn(one, "안전운행 자료만", right - Sc(118), Sc(150), UiStyle.Success, () => { choice = Inavi3dGuideChoice.SafeRoadOnly; dlg.Close(); });
        var go = Btn(one, "등록하러 가기", right - Sc(276), Sc(150), UiStyle.Accent, () => { one.Visible = false; two.Visible = true; });

        // 2화면
        var l2 = Para(two, "이렇게 등록합니다", Sc(18), true);
        Para(two, "1) [아이나비 열기] 를 누르면 아이나비 업데이터가 뜹니다.\n"
                + "2) 고객님 아이나비 계정으로 로그인합니다.\n"
                + "3) 제품 등록에서 이 기기를 등록합니다.\n"
                + "4) 등록이 끝나면 지도 다운로드가 이어서 진행됩니다.", l2.Bottom + Sc(12));
        Btn(two, "나중에", right, Sc(110), null, () => { choice = Inavi3dGuideChoice.Skip; dlg.Close(); });
        var start = Btn(two, "아이나비 열기", right - Sc(118), Sc(150), UiStyle.Accent, () => { choice = Inavi3dGuideChoice.Start; dlg.Close(); });

        dlg.AcceptButton = go;
        go.Click += (_, _) => dlg.AcceptButton = start;
        if (owner != null && !UiStyle.OwnerGone(owner)) dlg.ShowDialog(owner); else dlg.ShowDialog();
        return choice;
    }

    // 글 높이에 맞춘다 — 줄바꿈한 높이를 재서 정한다(AutoSize 로는 Mono 에서 줄바꿈한 줄이 잘린다).
    private static Label Fit(Label l)
    {
        l.Height = TextRenderer.MeasureText(l.Text, l.Font, new Size(l.Width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4;
        return l;
    }
}
