using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 서버가 제공하는 웹 UI 를 윈도우 폼 안에서 보여주는 컨테이너.
/// WebView2 런타임이 없으면 기본 브라우저로 자동 전환.
/// </summary>
public class WebView2Form : Form
{
    // 콘텐츠(웹 화면) 영역
    private const int ContentWidth = 1160;
    /// <summary>
    /// The content area is 1160 × 740 at 150% DPI, scaled by this.CurrentDpi / 144 further down.
    /// </summary>
    private const int ContentHeight = 740;

    private readonly WebView2 _web;
    private readonly string _url;
    private readonly int _noteHeight;

    /// <summary>웹 페이지에서 보낸 메시지 (WebView2 모드일 때만 전달됨)</summary>
    public event Action<string>? WebMessage;

    /// <summary>WebView2 창(이 창·우편번호·게임방)이 못 열렸을 때 그 까닭을 받는다(MainForm 이 건다).</summary>
    public static Action<string>? OpenFailed;

    /// <summary>footerNote = 폼 하단에 고정 표시할 안내(웹 본문이 가리지 않음)</summary>
    public WebView2Form(string url, string title) : this(url, title, null) { }

    public WebView2Form(string url, string title, string? footerNote)
        : this(url, title, footerNote, false) { }

    public WebView2Form(string url, string title, string? footerNote, bool closeButton)
    {
        _url = url;
        Text = title;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(640, 480);
        ShowInTaskbar = true;
        MaximizeBox = false;
        // 첫 화면 즉시 다른 UI와 같은 흰색으로 — 회색 플래시 방지
        BackColor = Color.White;

        // Matches the form's white background so no gray shows before the first page paints.
        _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
        Controls.Add(_web);

        // 하단 고정 안내줄 — 본문이 가리지 않게 폼 하단에 예약
        if (!string.IsNullOrWhiteSpace(footerNote))
        {
            // 64 px at 96 DPI, scaled to the current DPI (96 px at 144 DPI). It is added to the
            // client height below so the web view keeps its full content height.
            _noteHeight = (int)(64 * this.CurrentDpi / 96f);
            var note = new Label
            {
                Dock = DockStyle.Bottom, Text = footerNote, AutoSize = false,
                Height = _noteHeight, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding((int)(14 * this.CurrentDpi / 96f), 0, (int)(14 * this.CurrentDpi / 96f), 0),
                BackColor = Color.FromArgb(255, 248, 225),
                ForeColor = Color.FromArgb(80, 60, 0),
                Font = new Font(Font.FontFamily, 9.5f, FontStyle.Regular)
            };
            // Added after the Fill-docked view, so it docks first, takes the bottom strip, and the
            // view fills what remains.
            Controls.Add(note);
        }

        // 메인 폼과 같은 카드 UI (아이콘 + 제목 + 그림자) 적용
        int chromeH = UiStyle.ApplyCardChrome(this, "📁", title, showClose: closeButton);

        // 내용 영역 크기 = 가로 1160 / 세로 740 (DPI 비율 적용, 화면보다 크면 축소)
        float s = this.CurrentDpi / 144f; // 기준 150% DPI 에서 1.0
        var wa = UiStyle.AppWorkArea;
        // At 144 DPI the size is 1160 wide and 740 + chrome + note high, each capped to the work
        // area minus 40 px.
        ClientSize = new Size(
            Math.Min((int)(ContentWidth * s), wa.Width - 40),
            Math.Min((int)(ContentHeight * s) + chromeH + _noteHeight, wa.Height - 40));

        Load += async (s, e) =>
        {
            try
            {
                var userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvavel", "WebView2");
                // A per-user data folder under LocalApplicationData. The null browser folder
                // selects the installed runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await _web.EnsureCoreWebView2Async(env);
                // 웹 → 앱 메시지 수신
                _web.CoreWebView2.WebMessageReceived += (s2, e2) =>
                {
                    // A subscriber exception is swallowed so it never propagates into the WebView2
                    // callback.
                    try { WebMessage?.Invoke(e2.TryGetWebMessageAsString()); } catch { }
                };
                // Navigates only after the handler is attached, so messages from an early page
                // load are not lost.
                _web.CoreWebView2.Navigate(_url);
            }
            catch (Exception ex)
            {
                OpenFailed?.Invoke(ex.ToString());
                // WebView2 사용 불가 시 기본 브라우저로 자동 전환
                try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); }
                catch { UiStyle.ShowNotice(Owner, "⚠\uFE0F", Text, "이 PC 에서는 페이지를 열 수 없습니다.\n아래 주소를 브라우저에 붙여 넣어 여세요.", UiStyle.Warning, copyText: _url); }
                // The form closes even if launching the browser also failed.
                Close();
            }
        };
    }
}
