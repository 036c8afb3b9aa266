/*
 * After closing vendor login browsers, builds one event line from counts kept in form fields and
 * writes it to the branch log under the current branch id, or a placeholder before login.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI;

public partial class MainForm : Form
{

    /// <summary>
    /// 매장 로그인 브라우저 창을 닫고, 닫은 결과를 지점 이벤트 로그에 한 줄 남긴다.
    /// 로그 기록 실패는 무시한다.
    /// </summary>
    private async Task CloseShopLoginTerminalIfCloseEligibleAsync()
    {
        int closed = await CloseVendorLoginBrowsersAsync(40, null);
        // Takes the larger of this pass's count and _loginBrowsersClosed, so the log never reports
        // fewer than that field.
        closed = Math.Max(closed, _loginBrowsersClosed);
        int left = _vendorLoginLeftInShopWindow;
        try
        {
            var events = new BranchEventService();
            string text = $"표갈래 · 브라우저 닫음 {closed} · 매장 탭이라 못 닫음 {left} · 기본브라우저 {(_defaultBrowser.Length > 0 ? _defaultBrowser : "(모름)")} · 브라우저 프로세스 {_browserPidsSeen}·창 {_browserWinsSeen}";
            int resisted = ClosesResisted();
            // The resisted-close note is added only when ClosesResisted returns more than 0.
            string resistedText = resisted <= 0 ? "" : $" · ★닫기 버팀 {resisted}(닫으시겠습니까 의심)";
            // Logged as success when anything was closed or left in the shop window; with both at
            // 0 the text also flags that nothing closed.
            await events.LogAsync("vendor_browser", BranchEventService.BranchId ?? "(로그인전)", "아이나비|로그인창",
                text + resistedText + (closed == 0 && left == 0 ? " · ★하나도 못 닫음" : ""),
                closed > 0 || left > 0, null);
        }
        catch { }
    }
}
