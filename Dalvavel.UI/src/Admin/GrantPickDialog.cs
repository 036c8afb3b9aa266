/*
 * Builds a modal that lists role values as full-width buttons and returns the chosen value as the
 * task result. The list holds four fixed roles followed by one "<agency>admin" entry per agency
 * name, with the branch's own agency placed first. Each button's click stores its value in a
 * captured local and closes the dialog. Cancel closes without storing, so the result stays null.
 * All sizes are scaled to the owner's DPI, and the dialog height grows by one button step per
 * option.
 */
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>권한 부여 가능한 항목을 보여 단일 선택하게 하는 카드형 모달.</summary>
internal static class GrantPickDialog
{
    private static string[] Agencies => AgencyAdminForm.Agencies;

    /// <summary>deviceDpi 만큼 스케일.</summary>
    private static int S(Control c, int v) => (int)(v * c.CurrentDpi / 96f);

    /// <summary>취소하면 null 반환.</summary>
    public static Task<string> AskAsync(Form owner, string branchName, string current, string branchAd = "")
    {
        var options = new List<(string val, string desc)>
        {
            ("branch", "일반 지점 - 맵토리만 사용"),
            ("office", "사무실"),
            ("admin", "관리자 - 고객관리 등 확장 기능"),
            ("superadmin", "최고관리자 - 관리자 프로그램 사용 가능"),
        };
        // 대리점관리자 = xxadmin. 이 지점이 소속된 대리점을 맨 앞에 둔다.
        var branchAdNorm = (branchAd ?? "").Trim().ToLowerInvariant();
        // OrderBy is stable, so only the agency equal to the trimmed, lower-cased branchAd moves
        // to the front and the rest keep their order.
        foreach (var ad in Agencies.OrderBy(a => a == branchAdNorm ? 0 : 1))
            options.Add((ad + "admin",
                ad.ToUpperInvariant() + " 대리점만 관리" + (ad == branchAdNorm ? " · 이 지점의 소속" : "")));
        var opts = options.ToArray();

        string? picked = null;
        // The height reserves 186 for the band, label and cancel area plus 52 per option; with
        // seven options that is 550 at 96 DPI.
        var dlg = UiStyle.MakeCardDialog(new Size(S(owner, 460), S(owner, 186) + opts.Length * S(owner, 52)));
        int y = UiStyle.AddCardBand(dlg, "👤", "권한 변경", UiStyle.Accent);

        dlg.Controls.Add(new Label
        {
            Text = $"{branchName}\n지금 권한: {(current.Length > 0 ? current : "(없음)")}",
            Location = new Point(S(owner, 26), y + S(owner, 14)), AutoSize = true,
            Font = new Font("맑은 고딕", 10f), ForeColor = Color.FromArgb(60, 70, 85),
            BackColor = Color.White,
        });

        y += S(owner, 64);
        foreach (var (val, desc) in opts)
        {
            // The current role is matched case-insensitively and drawn as the accent button; if
            // none match, all options look alike.
            var selected = string.Equals(val, current, StringComparison.OrdinalIgnoreCase);
            var btn = selected
                ? UiStyle.MakeCardButton(val + "   (" + desc + ")",
                    new Point(S(owner, 26), y), new Size(S(owner, 404), S(owner, 44)), UiStyle.Accent)
                : UiStyle.MakeSoftButton(val + "   (" + desc + ")",
                    new Point(S(owner, 26), y), new Size(S(owner, 404), S(owner, 44)));
            btn.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
            btn.TextAlign = ContentAlignment.MiddleLeft;
            btn.Padding = new Padding(S(owner, 16), 0, 0, 0);
            var v = val; btn.Click += (_, _) => { picked = v; dlg.Close(); };
            dlg.Controls.Add(btn);
            y += S(owner, 52);
        }

        var cancel = UiStyle.MakeSoftButton("취  소", new Point(S(owner, 26), y + S(owner, 6)),
            new Size(S(owner, 404), S(owner, 40)));
        cancel.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(cancel);

        // The getter is read after the dialog closes, so it returns the clicked value, or null for
        // cancel or any other close.
        return UiStyle.ShowAsync(dlg, () => picked, owner);
    }
}
