using System.Runtime.InteropServices;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 아이나비가 '업그레이드 이용권을 모두 사용' 창을 띄웠을 때의 유료 모델 안내(모달).
/// ours(본사 계정): 아이나비는 이미 닫았고, 고객님께 유료 업데이트를 안내하게 한다.
/// 대리점 계정: 아이나비 창은 그대로 두고, popup(그 안내창) 옆에 띄워 그 자리에서 이용권을 사게 한다.
/// </summary>
public static class Inavi3dPaidForm
{
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out Rect r);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    public static void ShowFor(Form? owner, string modelName, IntPtr popup, bool ours)
    {
        int dpi = owner?.CurrentDpi ?? 96;
        int Sc(int v) => (int)(v * dpi / 96f);

        using var dlg = UiStyle.MakeCardDialog(new Size(Sc(520), Sc(300)));
        dlg.TopMost = true;
        int y = UiStyle.AddCardBand(dlg, "🎫", "업그레이드 이용권을 모두 쓴 모델입니다", UiStyle.Warning) + Sc(18);
        int x = Sc(28);

        string model = (modelName ?? "").Trim();
        if (model.Length > 0)
        {
            var m = Fit(new Label
            {
                Text = model, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
                BackColor = Color.White, Location = new Point(x, y), AutoSize = false, Size = new Size(Sc(464), 0),
            });
            dlg.Controls.Add(m);
            y = m.Bottom + Sc(12);
        }

        string text = ours
            ? "이 기기는 무료 업그레이드 이용권을 모두 써서 유료로만 업데이트할 수 있습니다.\n"
              + "본사 계정으로는 진행할 수 없어 아이나비를 닫았습니다.\n\n"
              + "고객님께 아이나비 유료 업데이트(이용권 구매)를 안내해 주세요."
            : "이 계정의 업그레이드 이용권을 모두 썼습니다.\n"
              + "아이나비 창은 그대로 두었습니다.\n\n"
              + "아이나비 창에서 이용권을 구매하시면 이어서 업데이트할 수 있습니다.";
        var body = Fit(new Label
        {
            Text = text, Font = new Font("맑은 고딕", 10f), ForeColor = UiStyle.TextBlack, BackColor = Color.White,
            Location = new Point(x, y), AutoSize = false, Size = new Size(Sc(464), 0),
        });
        dlg.Controls.Add(body);
        y = body.Bottom + Sc(20);

        int bw = Sc(150), bh = Sc(44);
        var ok = UiStyle.MakeCardButton("확  인", new Point((dlg.ClientSize.Width - bw) / 2, y), new Size(bw, bh), UiStyle.Accent);
        ok.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(ok);
        dlg.AcceptButton = ok;
        dlg.CancelButton = ok;
        dlg.ClientSize = new Size(dlg.ClientSize.Width, y + bh + Sc(22));

        // 아이나비 안내창이 있으면 그 오른쪽(자리가 없으면 왼쪽)에 붙인다. 못 읽으면 가운데.
        if (popup != IntPtr.Zero)
        {
            try
            {
                if (GetWindowRect(popup, out var r) && r.Right > r.Left)
                {
                    var wa = Screen.FromRectangle(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom)).WorkingArea;
                    int left = r.Right + Sc(12) + dlg.Width <= wa.Right ? r.Right + Sc(12) : Math.Max(wa.Left, r.Left - Sc(12) - dlg.Width);
                    int top = Math.Max(wa.Top, Math.Min(r.Top, wa.Bottom - dlg.Height));
                    dlg.StartPosition = FormStartPosition.Manual;
                    dlg.Location = new Point(left, top);
                }
            }
            catch (Exception) { }
        }
        else if (owner == null) dlg.StartPosition = FormStartPosition.CenterScreen;

        if (owner != null && !UiStyle.OwnerGone(owner)) dlg.ShowDialog(owner); else dlg.ShowDialog();
    }

    // 글 높이에 맞춘다 — 줄바꿈한 높이를 재서 정한다(AutoSize 로는 Mono 에서 줄바꿈한 줄이 잘린다).
    private static Label Fit(Label l)
    {
        l.Height = TextRenderer.MeasureText(l.Text, l.Font, new Size(l.Width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4;
        return l;
    }
}
