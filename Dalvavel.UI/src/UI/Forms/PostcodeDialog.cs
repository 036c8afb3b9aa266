/*
 * Shows a borderless modal dialog whose WebView2 hosts an embedded postcode search page, and turns
 * the address the user picks into a Result. PickAsync builds the dialog. Once the dialog is shown,
 * it creates a WebView2 environment with its own user data folder, writes the page to a temp
 * folder and opens it through a virtual https host. The page posts either a JSON object of address
 * fields or the string CLOSE, and the message handler stores Picked and closes the dialog. Setup
 * failures close the dialog and are reported to the owner after ShowDialog returns.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 우편번호 찾기 — Daum(카카오) 우편번호 서비스 도로명주소 팝업을 WebView2에
/// 띄워 주소를 선택받는다. 팝업을 담은 페이지는 임시 폴더에 써 두고
/// https 가상 호스트로 연다.
/// </summary>
public sealed class PostcodeDialog : Form
{
    /// <summary>
    /// The page posts the chosen fields as one JSON string, with jibun falling back to
    /// autoJibunAddress, and posts CLOSE when the widget closes; autoClose is off, so the host
    /// decides when the dialog goes away.
    /// </summary>
    const string EmbedHtml = """
        <!doctype html><html><head><meta charset="utf-8">
        <style>html,body,#wrap{height:100%;margin:0;padding:0;overflow:hidden;}</style>
        <script src="https://t1.daumcdn.net/mapjsapi/bundle/postcode/prod/postcode.v2.js"></script>
        </head><body><div id="wrap"></div>
        <script>
        new daum.Postcode({
          oncomplete: function (d) {
            window.chrome.webview.postMessage(JSON.stringify({
              zonecode: d.zonecode || '',
              road: d.roadAddress || '',
              jibun: d.jibunAddress || d.autoJibunAddress || '',
              extra: d.buildingName || ''
            }));
          },
          onclose: function () { window.chrome.webview.postMessage('CLOSE'); },
          width: '100%', height: '100%'
        }).embed(document.getElementById('wrap'), { autoClose: false });
        </script></body></html>
        """;

    public sealed record Result(string Postcode, string RoadAddress,
                                string JibunAddress, string Extra)
    {
        /// <summary>
        /// Prefers the road address and falls back to the lot-number address, then appends the
        /// building name in parentheses; for example road "", jibun "A 1", extra "B" gives "A 1
        /// (B)".
        /// </summary>
        public string Address => (RoadAddress.Length > 0 ? RoadAddress : JibunAddress)
            + (Extra.Length > 0 ? " (" + Extra + ")" : "");
    }
    /// <summary>
    /// Set only by the message handler or the fallback button, and read by PickAsync after the
    /// dialog has closed.
    /// </summary>
    public Result? Picked { get; private set; }

    readonly WebView2 _web = new() { Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.White };

    PostcodeDialog()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition   = FormStartPosition.CenterParent;
        ClientSize      = new Size(560, 620);
        BackColor       = Color.White;
        ShowInTaskbar   = false;

        int cardH = UiStyle.ApplyCardChrome(this, "🏠", "우편번호 찾기",
            false, true, false, false);
        // Top padding equal to the card header height keeps the web view below the chrome drawn by
        // ApplyCardChrome.
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, cardH, 0, 0) };
        body.Controls.Add(_web);
        Controls.Add(body);
        body.SendToBack();

        var cancel = UiStyle.MakeSoftButton("주소 검색이 안 되면 직접 입력",
            new Point(16, ClientSize.Height - 44), new Size(ClientSize.Width - 32, 32));
        cancel.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        cancel.Click += (s, e) => { Picked = null; DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(cancel);
        cancel.BringToFront();
        // The bottom padding of 44 matches the button's offset from the bottom edge, so the web
        // view ends above the button.
        body.Padding = new Padding(0, cardH, 0, 44);

        KeyPreview = true;
        // Escape closes without touching Picked, so the result is whatever the handler last
        // stored, normally null.
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    /// <summary>대화상자를 띄우고 사용자가 고른 주소를 돌려준다(취소·오류 시 null).</summary>
    public static Task<Result?> PickAsync(IWin32Window owner)
    {
        var dlg = new PostcodeDialog();
        string? failure = null;
        // Setup waits for Shown so the WebView2 is created on a visible window; the handler is
        // async void, so every exception must be caught inside it.
        dlg.Shown += async (s, e) =>
        {
            try
            {
                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dalvavel", "WebView2");
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: root);
                await dlg._web.EnsureCoreWebView2Async(env);
                var core = dlg._web.CoreWebView2;
                core.WebMessageReceived += (_, e2) =>
                {
                    string msg;
                    // Messages that are not strings are ignored and leave the dialog open.
                    try { msg = e2.TryGetWebMessageAsString() ?? ""; }
                    catch { return; }
                    if (msg == "CLOSE") { dlg.Close(); return; }
                    try
                    {
                        using var doc = JsonDocument.Parse(msg);
                        var r = doc.RootElement;
                        // A missing key or a JSON null becomes ""; a non-string value makes
                        // GetString throw, which the catch turns into a null Picked.
                        string S(string k) => r.TryGetProperty(k, out var v)
                            ? (v.GetString() ?? "") : "";
                        dlg.Picked = new Result(S("zonecode"), S("road"), S("jibun"), S("extra"));
                    }
                    catch { dlg.Picked = null; }
                    dlg.Close();
                };
                string dir = Path.Combine(Path.GetTempPath(), "dalvavel_postcode");
                Directory.CreateDirectory(dir);
                // Written as UTF-8 without a byte order mark, matching the page's charset meta
                // tag.
                File.WriteAllText(Path.Combine(dir, "index.html"), EmbedHtml,
                                  new System.Text.UTF8Encoding(false));
                // Maps the host name onto the temp folder so the page loads from an https origin
                // rather than a file path.
                dlg._web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "dalvavel.postcode", dir, CoreWebView2HostResourceAccessKind.Allow);
                dlg._web.CoreWebView2.Navigate("https://dalvavel.postcode/index.html");
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                WebView2Form.OpenFailed?.Invoke(ex.ToString());
                dlg.Close();
            }
        };
        // ShowDialog blocks until the dialog closes, so the returned task is always already
        // completed.
        dlg.ShowDialog(owner);
        var result = dlg.Picked;
        dlg.Dispose();
        // failure is set only by the setup catch, so a plain cancel shows no notice.
        if (failure != null)
            UiStyle.ShowNotice(owner, "🏠", "우편번호 찾기",
                "우편번호 찾기를 열지 못했습니다. 주소를 직접 입력해 주세요.\n\n" +
                "아래 내용을 그대로 알려 주시면 원인을 찾을 수 있습니다.\n" + failure,
                Color.FromArgb(235, 150, 30));
        return Task.FromResult(result);
    }
}
