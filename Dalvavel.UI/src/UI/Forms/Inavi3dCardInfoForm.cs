/*
 * Shows a toast that lists one registered device (serial, account, card key, registration date) in
 * the bottom-right of the app's work area. It closes itself after a 120-second countdown. A
 * one-second timer decrements the shared _remain counter, which drives both the countdown label
 * and the fraction that ToastChrome reads through its lambda. The copy button puts the trimmed
 * serial on the clipboard and reports the outcome in a message label. The delete-and-reregister
 * button closes the window before invoking the caller's callback. Closing the form stops and
 * disposes the timer.
 */
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 이 메모리에 등록된 기기를 보여 주는 알림창. 정해진 시간이 지나면 저절로 닫힌다.
/// </summary>
public class Inavi3dCardInfoForm : Form
{
    private const int AutoCloseSeconds = 120;

    /// <summary>'삭제 후 재등록' 단추를 누르면 창을 닫은 뒤 부른다.</summary>
    public Action? OnDeleteAndReregister { get; set; }
    private readonly System.Windows.Forms.Label _lblCountdown;
    private readonly System.Windows.Forms.Timer _tick = new();
    /// <summary>
    /// Remaining seconds; ToastChrome reads it as a fraction of the total, so 60 gives 0.5.
    /// </summary>
    private int _remain = AutoCloseSeconds;

    /// <summary>기준 해상도(100%) 96 dpi를 현재 화면 배율로 환산</summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    public Inavi3dCardInfoForm(string what, Inavi3dOwned dev)
    {
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;

        // 공용 토스트 크롬. 남은 시간의 비율을 넘겨 준다.
        int y = ToastChrome.Apply(this, "이 메모리의 기기", "아이나비 3D - 이 메모리에 등록된 기기입니다",
            ToastChrome.Tone.Blue, () => _remain / (float)AutoCloseSeconds);

        // The height depends on the chrome offset y, so the buttons and message label below are
        // positioned relative to ClientSize.
        ClientSize = new Size(S(680), y + S(236));

        _lblCountdown = new System.Windows.Forms.Label
        {
            Text = FormatRemain(),
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(120, 130, 145),
            AutoSize = true,
            BackColor = Color.White,
        };
        Controls.Add(_lblCountdown);
        // Right-aligned once, using PreferredWidth of the initial text, 22 scaled pixels from the
        // edge.
        _lblCountdown.Location = new Point(ClientSize.Width - _lblCountdown.PreferredWidth - S(22), y + S(12));

        int x = S(26);
        int v = y + S(10);
        Controls.Add(new System.Windows.Forms.Label
        {
            Text = what,
            Font = new Font("맑은 고딕", 15f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 90, 190),
            Location = new Point(x, v),
            AutoSize = true,
            BackColor = Color.White,
        });
        v += S(44);

        // Adds a name label and a value label on row v, then moves v down 32 scaled pixels;
        // because v is captured, rows appear in call order.
        System.Windows.Forms.Label add(string name, string value, bool strong = false)
        {
            Controls.Add(new System.Windows.Forms.Label
            {
                Text = name,
                Font = new Font("맑은 고딕", 9.5f),
                ForeColor = UiStyle.SoftText,
                Location = new Point(x, v + S(4)),
                Size = new Size(S(96), S(22)),
                BackColor = Color.White,
            });
            var val = new System.Windows.Forms.Label
            {
                Text = value.Length > 0 ? value : "-",
                Font = new Font("맑은 고딕", strong ? 11.5f : 10.5f, strong ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = strong ? UiStyle.TitleNavy : Color.FromArgb(60, 66, 78),
                Location = new Point(x + S(100), v),
                AutoSize = true,
                BackColor = Color.White,
            };
            Controls.Add(val);
            v += S(32);
            return val;
        }

        add("제품 인증번호", dev.Serial, strong: true);
        add("아이나비 계정", dev.RegId);
        add("카드 열쇠", dev.MemoryVer);
        // A missing date becomes "", which the row shows as "-".
        add("등록한 날", dev.When?.ToString("yyyy-MM-dd") ?? "");

        var msg = new System.Windows.Forms.Label
        {
            Text = "", Font = new Font("맑은 고딕", 9f), ForeColor = UiStyle.Accent, Location = new Point(x, ClientSize.Height - S(44)),
            AutoSize = true, BackColor = Color.White,
        };
        Controls.Add(msg);

        int wb = S(150), hb = S(36), gp = S(10);
        int by = ClientSize.Height - hb - S(20);
        var delReg = UiStyle.MakeSoftButton("삭제 후 재등록", new Point(ClientSize.Width - wb * 2 - gp - x, by), new Size(wb, hb));
        // The callback is read before Close so it runs after the window has closed.
        delReg.Click += (_, _) => { var a = OnDeleteAndReregister; Close(); a?.Invoke(); };
        Controls.Add(delReg);
        var copySer = UiStyle.MakeCardButton("인증번호 복사", new Point(ClientSize.Width - wb - x, by), new Size(wb, hb), UiStyle.Accent);
        copySer.Click += (_, _) =>
        {
            // A blank or whitespace-only serial only sets a message and touches no clipboard.
            if (dev.Serial.Trim().Length == 0) { msg.Text = "이 기기는 인증번호가 적혀 있지 않습니다."; return; }
            // Clipboard exceptions are caught and turned into a message asking the user to copy
            // the number by hand.
            try { System.Windows.Forms.Clipboard.SetText(dev.Serial.Trim()); msg.Text = "복사했습니다 — " + dev.Serial.Trim(); }
            catch { msg.Text = "복사하지 못했습니다. 위 번호를 직접 적어 주세요."; }
        };
        Controls.Add(copySer);

        var wa = UiStyle.AppWorkArea;
        // Set after ClientSize so that Width and Height are final; the toast sits 16 scaled pixels
        // inside the work area's bottom-right corner.
        Location = new Point(wa.Right - Width - S(16), wa.Bottom - Height - S(16));

        _tick.Interval = 1000;
        _tick.Tick += (_, _) =>
        {
            _remain--;
            // The 120th tick brings _remain to 0, stops the timer and closes the form.
            if (_remain <= 0) { _tick.Stop(); Close(); return; }
            _lblCountdown.Text = FormatRemain();
        };
        _tick.Start();
    }

    /// <summary>
    /// For example, 75 formats as "1분 15초 뒤 닫힘".
    /// </summary>
    private string FormatRemain() => $"{_remain / 60}분 {_remain % 60:D2}초 뒤 닫힘";


    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Errors while stopping or disposing the timer are swallowed so that closing continues.
        try { _tick.Stop(); _tick.Dispose(); } catch { }
        base.OnFormClosed(e);
    }
}
