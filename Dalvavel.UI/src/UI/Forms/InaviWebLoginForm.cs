namespace Dalvavel.UI.Forms;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Dalvavel.Core.Services;

/// <summary>
/// 아이나비 로그인 방식이 바뀌어 인터넷(웹) 로그인으로 해야 할 때 보이는 창.
/// WebView2 가 있으면 창 안에 공식 로그인 화면을 열어 아이디 · 비밀번호를 채워 두고, 로그인이 끝나 아이나비 인증 티켓
/// (twauthmanager: / twauthcntd:)이 나오면 그것을 받아 아이나비(런처)에 넘기고(DeliverToLauncher) 닫는다.
/// WebView2 가 없으면 아이디 · 비밀번호를 복사 버튼과 함께 보여 주고, 공식 로그인 인터넷 창을 열어 준다.
/// ShowWaitOnly 는 로그인 없이 "준비 중" 과 안내 한 줄(SetWaitNote)만 보이는 대기 창이다(부른 쪽이 닫는다).
/// </summary>
public sealed class InaviWebLoginForm : Form
{
    /// <summary>
    /// Only one login window exists at a time. ShowFor reuses it for as long as it is not disposed.
    /// Wait-only windows are not kept here.
    /// </summary>
    private static InaviWebLoginForm? _open;
    private const string LoginUrl = "https://account.thinkware.co.kr/sign/in?ROUTE_CD=MANAGER_PC";
    private readonly Label _lblModel = new();
    private readonly Label _lblNote = new();
    private readonly TextBox _txtId = new();
    private readonly TextBox _txtPw = new();
    private readonly bool _waitOnly;
    private readonly InaviStage _stage;
    private Control? _web;          // WebView2 — 런타임이 있을 때만 만든다
    private string _typedId = "";   // 로그인 화면의 아이디 칸에 마지막으로 들어 있던 값
    private bool _filled;
    private bool _webReady;         // 로그인 화면이 준비됐다(스크립트를 돌릴 수 있다)
    private readonly Label _lblSub = new();

    /// <summary>티켓을 아이나비(런처)에 넘긴다. false 면 계정 확인만 한다(기본 true).</summary>
    public bool DeliverToLauncher { get; set; } = true;

    /// <summary>아이디 · 비밀번호를 채우는 동안 사람 입력을 막지 않는다(다른 입력 창이 떠 있을 때).</summary>
    public bool SkipInputBlock { get; set; }

    /// <summary>등록 흐름의 계정 확인 창인가 — 티켓을 런처에 넘기지 않는 창이 그렇다. 설치 흐름의 창은 false.</summary>
    public bool RegisterMode => !DeliverToLauncher;

    /// <summary>매장이 아니라 진행 흐름이 닫았다(닫기 전에 부른 쪽이 켠다).</summary>
    public bool ClosedByFlow { get; set; }

    /// <summary>로그인이 끝나 티켓을 받았다(DeliverToLauncher 면 런처에 넘긴 뒤).</summary>
    public bool TicketDelivered { get; private set; }

    /// <summary>실제로 로그인한 아이디(로그인 화면의 아이디 칸). 티켓을 받기 전에는 "".</summary>
    public string LoggedInId { get; private set; } = "";

    /// <summary>
    /// 로그인 창을 띄우고 돌려준다. 이미 떠 있으면 값만 갱신하고 맨 앞으로. note 는 안내 한 줄(비면 없음).
    /// </summary>
    public static InaviWebLoginForm ShowFor(IWin32Window? owner, string modelName, string id, string pw, string note)
    {
        if (_open is { IsDisposed: false })
        {
            _open.Fill(modelName, id, pw);
            _open.SetWaitNote(note);
            try { _open.BringToFront(); _open.Activate(); } catch { }
            return _open;
        }
        var card = new InaviWebLoginForm(false, InaviStage.Preparing);
        card.Fill(modelName, id, pw);
        card.SetWaitNote(note);
        _open = card;
        card.FormClosed += (_, _) =>
        {
            // The slot is cleared only if it still refers to this card, so this handler can
            // never drop a different card.
            if (ReferenceEquals(_open, card)) _open = null;
        };
        card.ShowNear(owner);
        return card;
    }

    /// <summary>로그인 없이 기다리는 동안만 보이는 창을 띄우고 돌려준다. 닫기 단추는 없다 — 부른 쪽이 닫는다.</summary>
    public static InaviWebLoginForm ShowWaitOnly(IWin32Window? owner, string modelName, InaviStage stage)
    {
        var card = new InaviWebLoginForm(true, stage);
        card.Fill(modelName, "", "");
        card.ShowNear(owner);
        return card;
    }

    /// <summary>대기 안내 한 줄로 다듬는다 — 앞뒤 공백을 빼고, 글이 있으면 앞에 ⏳ 를 붙인다. 비면 "".</summary>
    public static string WaitLineTextFromDecodedString(string text)
    {
        string t = (text ?? "").Trim();
        return t.Length == 0 ? "" : "⏳ " + t;
    }

    /// <summary>지금 보이는 안내 한 줄.</summary>
    public string GetWaitNote() => _lblNote.Text;

    /// <summary>안내 한 줄을 바꾼다("" 이면 지운다). 다른 스레드에서 불러도 된다.</summary>
    public void SetWaitNote(string note)
    {
        try
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => SetWaitNote(note))); return; }
            _lblNote.Text = note ?? "";
        }
        catch { }
    }

    private void ShowNear(IWin32Window? owner)
    {
        if (owner != null && !UiStyle.OwnerGone(owner)) Show(owner); else Show();
        BringToFront();
        if (!_waitOnly) Activate();
    }

    private InaviWebLoginForm(bool waitOnly, InaviStage stage)
    {
        _waitOnly = waitOnly;
        _stage = stage;
        Text = "아이나비 로그인";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        BackColor = Color.White;
        // 대기 창은 닫기 단추 없이 — 부른 쪽이 닫는다.
        if (waitOnly) ControlBox = false;
        bool web = !waitOnly && !WebView2Runtime.IsMissing();
        ClientSize = waitOnly ? new Size(S(520), S(170))
                   : web ? new Size(S(520), Math.Min(S(760), UiStyle.AppWorkArea.Height - 60))
                   : new Size(S(520), S(410));
        Build(web);
        FormClosed += (_, _) => { try { _web?.Dispose(); } catch { } };
    }

    /// <summary>
    /// Uses the screen DPI. For example, at 120 DPI S(520) = 650. If the DPI cannot be read, the
    /// value is returned unscaled.
    /// </summary>
    private static int S(int v)
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(v * g.DpiX / 96.0);
        }
        catch { return v; }
    }

    private void Build(bool web)
    {
        var dark = Color.FromArgb(23, 43, 77);
        var accent = Color.FromArgb(30, 100, 200);

        Controls.Add(new Label
        {
            Text = _waitOnly ? "아이나비 로그인 창을 준비하고 있습니다" : "아이나비 로그인 방식이 바뀌었습니다",
            Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            ForeColor = dark, AutoSize = false,
            Bounds = new Rectangle(S(24), S(20), S(472), S(30)),
        });
        _lblSub.Text = _waitOnly ? "준비가 끝나면 로그인 창이 이어서 뜹니다. 잠시만 기다려 주세요."
                     : web ? "아래 창에서 로그인해 주세요. 아이디 · 비밀번호는 채워 두었습니다."
                     : "인터넷 창에서 직접 로그인하셔야 합니다. 아래 계정을 복사해 붙여 넣으세요.";
        _lblSub.Font = new Font("맑은 고딕", 10f);
        _lblSub.ForeColor = Color.FromArgb(70, 80, 95);
        _lblSub.AutoSize = false;
        _lblSub.Bounds = new Rectangle(S(24), S(52), S(472), S(24));
        Controls.Add(_lblSub);

        _lblModel.Font = new Font("맑은 고딕", 9.5f);
        _lblModel.ForeColor = Color.FromArgb(120, 130, 145);
        _lblModel.AutoSize = false;
        _lblModel.Bounds = new Rectangle(S(24), S(76), S(472), S(20));
        Controls.Add(_lblModel);

        // 안내 한 줄(SetWaitNote).
        _lblNote.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        _lblNote.ForeColor = Color.FromArgb(200, 120, 20);
        _lblNote.AutoSize = false;
        _lblNote.Bounds = new Rectangle(S(24), S(98), S(472), S(22));
        Controls.Add(_lblNote);

        if (_waitOnly)
        {
            string[] names = ["준비중", "로그인중", "제품 선택중"];
            int k = Math.Max(0, Math.Min(2, (int)_stage));
            Controls.Add(new Label
            {
                Text = "지금 단계 : " + names[k],
                Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
                ForeColor = accent, AutoSize = false,
                Bounds = new Rectangle(S(24), S(128), S(472), S(24)),
            });
            return;
        }
        if (web && BuildWeb()) return;
        BuildCard(accent);
    }

    /// <summary>WebView2 가 없거나 띄우지 못했을 때의 몸통 — 복사 칸 둘, 로그인 인터넷 창 열기, 닫기.</summary>
    private void BuildCard(Color accent)
    {
        AddRow("아이디", _txtId, S(136), accent);
        AddRow("비밀번호", _txtPw, S(198), accent);

        var btnOpen = MakeButton("아이나비 로그인 창 열기", new Rectangle(S(24), S(266), S(472), S(46)), accent);
        btnOpen.Click += (_, _) => OpenLoginPage();
        Controls.Add(btnOpen);

        Controls.Add(new Label
        {
            Text = "1) [복사] 를 누르고   2) 인터넷 창에 붙여 넣어 로그인하고" + Environment.NewLine
                 + "3) 그 창에 뜨는 버튼을 눌러 주세요. 그러면 아이나비가 이어서 진행됩니다.",
            Font = new Font("맑은 고딕", 9.5f),
            ForeColor = Color.FromArgb(90, 100, 115), AutoSize = false,
            Bounds = new Rectangle(S(24), S(322), S(472), S(40)),
        });

        var btnClose = MakeButton("닫기", new Rectangle(S(376), S(364), S(120), S(36)),
            Color.FromArgb(120, 130, 145));
        btnClose.Click += (_, _) => Close();
        Controls.Add(btnClose);
    }

    private void AddRow(string label, TextBox box, int y, Color accent)
    {
        Controls.Add(new Label
        {
            Text = label,
            Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 60, 75), AutoSize = false,
            Bounds = new Rectangle(S(24), y + S(12), S(80), S(24)),
        });
        box.Font = new Font("맑은 고딕", 12f, FontStyle.Bold);
        // Read-only so the values cannot be edited. Shortcuts stay on so the text can still be
        // selected and copied with Ctrl+C.
        box.ReadOnly = true;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.BackColor = Color.FromArgb(245, 247, 250);
        box.ShortcutsEnabled = true;
        box.Bounds = new Rectangle(S(108), y, S(280), S(44));
        Controls.Add(box);

        var btn = MakeButton("복사", new Rectangle(S(396), y, S(100), S(44)), accent);
        btn.Click += (_, _) =>
        {
            try
            {
                // An empty value or a clipboard held by another process throws here. The catch
                // then leaves the button reading "복사 실패" until the next successful click.
                Clipboard.SetText(box.Text);
                btn.Text = "복사됨";
                // A one-shot timer restores the label after 1.2 s. The IsDisposed check covers the
                // card closing in between.
                var t = new System.Windows.Forms.Timer { Interval = 1200 };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    t.Dispose();
                    if (!btn.IsDisposed) btn.Text = "복사";
                };
                t.Start();
            }
            catch { btn.Text = "복사 실패"; }
        };
        Controls.Add(btn);
    }

    private static Button MakeButton(string text, Rectangle bounds, Color back)
    {
        var b = new Button
        {
            Text = text,
            Bounds = bounds,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            UseVisualStyleBackColor = false,
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    private void Fill(string modelName, string id, string pw)
    {
        // A blank or null model name leaves the label empty, and a null id or password shows as an
        // empty box.
        _lblModel.Text = string.IsNullOrWhiteSpace(modelName) ? "" : "모델 : " + modelName;
        _txtId.Text = id ?? "";
        _txtPw.Text = pw ?? "";
        // 새 계정이 오면 로그인 화면에 다시 채운다.
        _filled = false;
        if (_webReady) _ = FillWebAsync();
    }

    private void OpenLoginPage()
    {
        const string url = LoginUrl;
        try
        {
            // UseShellExecute must be true on .NET 8 for a URL to open in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            // Always-on-top is lifted for 2.5 s so the browser can come in front. It is restored
            // afterwards only if the card is still open.
            TopMost = false; // 인터넷 창이 가려지지 않게.
            var t = new System.Windows.Forms.Timer { Interval = 2500 };
            t.Tick += (_, _) =>
            {
                t.Stop();
                t.Dispose();
                try { if (!IsDisposed) TopMost = true; } catch { }
            };
            t.Start();
        }
        catch (Exception ex)
        {
            // On failure the address is shown so it can be typed in by hand.
            MessageBox.Show(this, "인터넷 창을 열지 못했습니다." + Environment.NewLine + ex.Message
                + Environment.NewLine + Environment.NewLine + "인터넷 주소창에 아래를 직접 넣어 주세요." + Environment.NewLine + url,
                "아이나비 로그인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ── 창 안의 로그인 화면(WebView2) ──

    // 로그인 화면의 아이디 칸(글 · 이메일)이 바뀔 때마다 그 값을 앱에 알린다 — LoggedInId 가 된다.
    private const string ReportIdScript =
        "(function(){function r(e){var t=e.target;if(!t||t.tagName!=='INPUT')return;var y=(t.type||'').toLowerCase();" +
        "if(y==='text'||y==='email'){try{window.chrome.webview.postMessage('id:'+t.value);}catch(x){}}}" +
        "document.addEventListener('input',r,true);document.addEventListener('change',r,true);})();";

    // 첫 아이디 칸과 비밀번호 칸에 값을 넣고 input · change 를 알린다. 두 칸이 다 있을 때만 true.
    private const string FillScript =
        "(function(id,pw){var u=document.querySelector('input[type=email],input[type=text]');var p=document.querySelector('input[type=password]');" +
        "if(!u||!p)return false;var set=Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set;" +
        "function put(el,v){set.call(el,v);el.dispatchEvent(new Event('input',{bubbles:true}));el.dispatchEvent(new Event('change',{bubbles:true}));}" +
        "put(u,id);put(p,pw);return true;})";

    /// <summary>WebView2 를 몸통에 넣고 로그인 화면을 연다. 만들지 못하면 false(복사 카드로 간다).</summary>
    private bool BuildWeb()
    {
        try
        {
            _web = MakeWebView(new Rectangle(S(12), S(124), ClientSize.Width - S(24), ClientSize.Height - S(124) - S(12)));
            Controls.Add(_web);
            Load += async (_, _) =>
            {
                try { await StartWebAsync(); }
                catch (Exception) { FallBackToCard(); }
            };
            return true;
        }
        catch (Exception) { _web = null; return false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Control MakeWebView(Rectangle bounds) =>
        new Microsoft.Web.WebView2.WinForms.WebView2 { Bounds = bounds, DefaultBackgroundColor = Color.White };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task StartWebAsync()
    {
        var web = (Microsoft.Web.WebView2.WinForms.WebView2)_web!;
        var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvavel", "WebView2");
        var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, folder);
        await web.EnsureCoreWebView2Async(env);
        var core = web.CoreWebView2;
        await core.AddScriptToExecuteOnDocumentCreatedAsync(ReportIdScript);
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                string m = e.TryGetWebMessageAsString() ?? "";
                if (m.StartsWith("id:", StringComparison.Ordinal) && m.Length > 3) _typedId = m.Substring(3).Trim();
            }
            catch { }
        };
        // 로그인이 끝나면 화면이 티켓 주소로 넘어간다 — 그 이동은 막고 티켓을 받는다.
        core.NavigationStarting += (_, e) =>
        {
            if (!IsTicket(e.Uri)) return;
            e.Cancel = true;
            OnTicket(e.Uri);
        };
        core.NewWindowRequested += (_, e) =>
        {
            if (!IsTicket(e.Uri)) return;
            e.Handled = true;
            OnTicket(e.Uri);
        };
        core.NavigationCompleted += async (_, e) => { if (e.IsSuccess) await FillWebAsync(); };
        _webReady = true;
        core.Navigate(LoginUrl);
    }

    private static bool IsTicket(string? uri) =>
        uri != null && (uri.StartsWith("twauthmanager:", StringComparison.OrdinalIgnoreCase)
                        || uri.StartsWith("twauthcntd:", StringComparison.OrdinalIgnoreCase));

    /// <summary>아이디 · 비밀번호를 로그인 화면에 한 번 채운다. 채우는 동안은(SkipInputBlock 이 아니면) 사람 입력을 막는다.</summary>
    private async Task FillWebAsync()
    {
        if (_filled || !_webReady || _txtId.Text.Length == 0) return;
        bool blocked = false;
        try
        {
            if (!SkipInputBlock) { WindowAutomationService.BlockUserInput?.Invoke(true); blocked = true; }
            string js = FillScript + "(" + System.Text.Json.JsonSerializer.Serialize(_txtId.Text) + ","
                      + System.Text.Json.JsonSerializer.Serialize(_txtPw.Text) + ")";
            _filled = await RunScriptAsync(js) == "true";
        }
        catch (Exception) { }
        finally
        {
            if (blocked) try { WindowAutomationService.BlockUserInput?.Invoke(false); } catch { }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Task<string> RunScriptAsync(string js) => ((Microsoft.Web.WebView2.WinForms.WebView2)_web!).ExecuteScriptAsync(js);

    /// <summary>티켓을 받았다 — DeliverToLauncher 면 아이나비에 넘기고(넘기지 못하면 창을 두고 알린다), 창을 닫는다.</summary>
    private void OnTicket(string uri)
    {
        if (TicketDelivered) return;
        if (DeliverToLauncher)
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception)
            {
                SetWaitNote("⚠ 아이나비에 로그인을 넘겨주지 못했습니다 - 아이나비를 다시 띄워 주세요.");
                return;
            }
        }
        TicketDelivered = true;
        LoggedInId = _typedId.Length > 0 ? _typedId : _txtId.Text.Trim();
        try { BeginInvoke(new Action(Close)); } catch { }
    }

    /// <summary>WebView2 를 띄우지 못했다 — 복사 카드로 바꾼다.</summary>
    private void FallBackToCard()
    {
        try
        {
            if (IsDisposed) return;
            _webReady = false;
            if (_web != null) { Controls.Remove(_web); _web.Dispose(); _web = null; }
            _lblSub.Text = "인터넷 창에서 직접 로그인하셔야 합니다. 아래 계정을 복사해 붙여 넣으세요.";
            ClientSize = new Size(S(520), S(410));
            BuildCard(Color.FromArgb(30, 100, 200));
        }
        catch { }
    }
}
