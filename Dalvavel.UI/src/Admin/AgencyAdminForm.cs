/*
 * Builds the agency administrator window. The constructor derives an agency code from the
 * account's grant with AgencyOf and refuses any account that yields no code. It then fills one tab
 * control with panels scoped to that code and the account id. The Q&A panel's OpenBranchRequested
 * callback switches to tab 0 and asks the branch panel to open the chosen branch. Sizes pass
 * through S, which scales from 96 DPI.
 */
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>대리점 관리자 계정 화면 — 자기 대리점 매장·연결 + 다운로드·통계.</summary>
public sealed class AgencyAdminForm : Form
{
    private readonly TabControl _tabs = new();
    public AgencyAdminForm(Dalvavel.Core.Models.BranchAccount account)
    {
        string code = AgencyOf(account.Grant);
        // An empty code means AgencyOf rejected the grant, so the window is only ever built for
        // one of the listed agencies.
        if (code.Length == 0) throw new InvalidOperationException("대리점 관리자 계정이 아닙니다.");
        Text = code + " 대리점 관리";
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(244, 247, 251);
        MinimumSize = new Size(S(1100), S(700));
        ClientSize = new Size(S(1280), S(820));
        int chromeH = UiStyle.ApplyCardChrome(this, "🏬", code.ToUpperInvariant() + " 대리점 관리      " + account.BranchName + " (" + account.Id + ")", showMin: true, showClose: true, showMax: true, center: true);

        // The tabs start below the height that ApplyCardChrome returns, so the chrome must be
        // applied before this layout runs.
        _tabs.Location = new Point(S(12), chromeH + S(10));
        _tabs.Size = new Size(ClientSize.Width - S(24), ClientSize.Height - chromeH - S(22));
        _tabs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        _tabs.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
        _tabs.Padding = new Point(S(16), S(6));
        Controls.Add(_tabs);

        // 🏪 가맹점 관리
        var branchPanel = new BranchAdminPanel(account.Id, code, "");
        AddTab("🏪  가맹점 관리", branchPanel);
        // 📊 다운로드·통계
        AddTab("📊  다운로드·통계", new DownloadAdminPanel(code));
        // 💳 요금 관리
        AddTab("💳  요금 관리", new PaymentAdminPanel(code));

        // 🖥 원격지원
        AddTab("🖥  원격지원", new RemoteAdminPanel(account.Grant ?? ""));
        // 💬 1:1 문의
        var misc = new AdminMiscService(code);
        var qa = new QaAdminPanel(misc, account.Id);
        // Index 0 is the branch tab only because it is added first, so reordering the AddTab calls
        // would make this jump to the wrong page.
        qa.OpenBranchRequested = async (bid, bname) => { _tabs.SelectedIndex = 0; await branchPanel.OpenBranchAsync(bid, bname); };
        AddTab("💬  1:1 문의", qa);
        // 📣 전체공지
        AddTab("📣  전체공지", new BroadcastNoticePanel(account.Id, code));
        // 📋 기록
        AddTab("📋  기록", new MiscAdminPanel(code, account.Id));
    }

    /// <summary>
    /// Tabs appear in call order, each holding its content docked to fill a white page padded by
    /// S(10).
    /// </summary>
    private void AddTab(string title, Control content)
    {
        var tp = new TabPage(title) { BackColor = Color.White, Padding = new Padding(S(10)) };
        content.Dock = DockStyle.Fill;
        tp.Controls.Add(content);
        _tabs.TabPages.Add(tp);
    }

    /// <summary>
    /// These are the only codes AgencyOf will return.
    /// </summary>
    public static readonly string[] Agencies = { "naviro", "speedup", "dain" };

    /// <summary>계정 권한(Grant) → 대리점 코드. 대리점 관리자 계정이 아니면 "".
    /// 예: "naviroadmin" → "naviro", "daintour" → "".</summary>
    public static string AgencyOf(string? grant)
    {
        var g = (grant ?? "").Trim().ToLowerInvariant();
        // For example, " SpeedUpAdmin" trims and lowercases to "speedupadmin" and passes, while
        // "admin" alone fails because nothing comes before the suffix.
        if (!g.EndsWith("admin") || g.Length <= "admin".Length) return "";
        // Drops the last five characters, the "admin" suffix, leaving the candidate code.
        var code = g[..^"admin".Length];
        return Array.IndexOf(Agencies, code) >= 0 ? code : "";
    }
    public static bool IsAgencyAdmin(string? grant) => AgencyOf(grant).Length > 0;

    /// <summary>
    /// At 144 DPI, S(12) = 12 * 144 / 96 = 18.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);
}
