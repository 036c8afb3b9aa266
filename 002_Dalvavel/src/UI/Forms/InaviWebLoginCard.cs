namespace Dalvavel.UI.Forms;

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// 아이나비 로그인 방식이 바뀌어 인터넷 창에서 직접 로그인해야 할 때 보이는 카드.
/// 아이디 · 비밀번호를 복사 버튼과 함께 보여 주고, 공식 로그인 인터넷 창을 열어 준다.
/// </summary>
public sealed class InaviWebLoginCard : Form
{
    /// <summary>
    /// Only one card exists at a time. ShowFor reuses it for as long as it is not disposed.
    /// </summary>
    private static InaviWebLoginCard? _open;
    private readonly Label _lblModel = new();
    private readonly TextBox _txtId = new();
    private readonly TextBox _txtPw = new();

    /// <summary>이미 떠 있으면 값만 갱신하고 맨 앞으로.</summary>
    public static void ShowFor(IWin32Window? owner, string modelName, string id, string pw)
    {
        try
        {
            if (_open is { IsDisposed: false })
            {
                _open.Fill(modelName, id, pw);
                _open.BringToFront();
                _open.Activate();
                return;
            }
            var card = new InaviWebLoginCard();
            card.Fill(modelName, id, pw);
            _open = card;
            card.FormClosed += (_, _) =>
            {
                // The slot is cleared only if it still refers to this card, so this handler can
                // never drop a different card.
                if (ReferenceEquals(_open, card)) _open = null;
            };
            card.Show(owner);
            card.BringToFront();
            card.Activate();
        }
        catch { }
    }

    private InaviWebLoginCard()
    {
        Text = "아이나비 로그인";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        BackColor = Color.White;
        ClientSize = new Size(S(520), S(384));
        Build();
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

    private void Build()
    {
        var dark = Color.FromArgb(23, 43, 77);
        var accent = Color.FromArgb(30, 100, 200);

        Controls.Add(new Label
        {
            Text = "아이나비 로그인 방식이 바뀌었습니다",
            Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            ForeColor = dark, AutoSize = false,
            Bounds = new Rectangle(S(24), S(20), S(472), S(30)),
        });
        Controls.Add(new Label
        {
            Text = "인터넷 창에서 직접 로그인하셔야 합니다. 아래 계정을 복사해 붙여 넣으세요.",
            Font = new Font("맑은 고딕", 10f),
            ForeColor = Color.FromArgb(70, 80, 95), AutoSize = false,
            Bounds = new Rectangle(S(24), S(52), S(472), S(24)),
        });

        _lblModel.Font = new Font("맑은 고딕", 9.5f);
        _lblModel.ForeColor = Color.FromArgb(120, 130, 145);
        _lblModel.AutoSize = false;
        _lblModel.Bounds = new Rectangle(S(24), S(76), S(472), S(20));
        Controls.Add(_lblModel);

        AddRow("아이디", _txtId, S(110), accent);
        AddRow("비밀번호", _txtPw, S(172), accent);

        var btnOpen = MakeButton("아이나비 로그인 창 열기", new Rectangle(S(24), S(240), S(472), S(46)), accent);
        btnOpen.Click += (_, _) => OpenLoginPage();
        Controls.Add(btnOpen);

        Controls.Add(new Label
        {
            Text = "1) [복사] 를 누르고   2) 인터넷 창에 붙여 넣어 로그인하고" + Environment.NewLine
                 + "3) 그 창에 뜨는 버튼을 눌러 주세요. 그러면 아이나비가 이어서 진행됩니다.",
            Font = new Font("맑은 고딕", 9.5f),
            ForeColor = Color.FromArgb(90, 100, 115), AutoSize = false,
            Bounds = new Rectangle(S(24), S(296), S(472), S(40)),
        });

        var btnClose = MakeButton("닫기", new Rectangle(S(376), S(338), S(120), S(36)),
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
    }

    private void OpenLoginPage()
    {
        const string url = "https://account.thinkware.co.kr/sign/in?ROUTE_CD=MANAGER_PC";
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
}
