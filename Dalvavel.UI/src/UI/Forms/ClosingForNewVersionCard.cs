namespace Dalvavel.UI.Forms;

/// <summary>
/// 서버가 요구하는 새 판보다 이 PC 의 판이 낮아 프로그램을 닫기 직전에 잠깐 보이는 카드.
/// 단추는 없다 — 부른 쪽이 닫거나 프로그램과 함께 닫힌다.
/// </summary>
public static class ClosingForNewVersionCard
{
    /// <summary>카드를 띄우고(모달 아님) 그 창을 돌려준다. 띄우지 못하면 null.</summary>
    public static Form? Show(IWin32Window? owner, string current, string required)
    {
        try
        {
            int dpi = (owner as Control)?.CurrentDpi ?? 96;
            int Sc(int v) => (int)(v * dpi / 96f);
            var dlg = UiStyle.MakeCardDialog(new Size(Sc(480), Sc(210)));
            dlg.TopMost = true;
            int y = UiStyle.AddCardBand(dlg, "🔄", "새 판으로 바꾸려고 닫습니다", UiStyle.Accent) + Sc(20);
            var text = new Label
            {
                Text = "이 PC 는 v" + current + " 이고, 지금은 v" + required + " 이 필요합니다.\n\n"
                     + "프로그램을 잠시 뒤 닫습니다.\n다시 여시면 새 판으로 올라갑니다.",
                Font = new Font("맑은 고딕", 10f), ForeColor = UiStyle.TextBlack, BackColor = Color.White,
                Location = new Point(Sc(28), y), AutoSize = true,
            };
            dlg.Controls.Add(text);
            dlg.ClientSize = new Size(dlg.ClientSize.Width, text.Bottom + Sc(28));
            if (owner != null && !UiStyle.OwnerGone(owner)) dlg.Show(owner); else dlg.Show();
            dlg.Refresh();
            return dlg;
        }
        catch (Exception) { return null; }
    }
}
