/*
 * A modal dialog that asks for a one-time code for the given account, with an option to remember
 * this PC. The caller reads Code and Remember after the dialog closes with OK, and can call
 * ShowError to show a red message and empty the box for another try. Controls are stacked downward
 * by a running y offset that starts from the value UiStyle.ApplyCardChrome returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

/// <summary>계정 로그인 시 OTP(6자리) 입력 — 2차 인증.</summary>
public sealed class OtpPromptForm : Form
{
    private readonly TextBox _txt = new();
    private readonly CheckBox _chkRemember = new();
    private readonly Label _lblMsg = new();

    /// <summary>
    /// Only surrounding spaces are trimmed. MaxLength is 14, so nothing here limits the entry to
    /// six digits.
    /// </summary>
    public string Code => _txt.Text.Trim();
    public bool Remember => _chkRemember.Checked;

    /// <summary>
    /// Scales a 96-DPI pixel value to the current DPI and truncates the result; at 120 DPI, S(430)
    /// is 537.5, which becomes 537.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    public OtpPromptForm(string accountId, Icon? icon = null)
    {
        Text = "한 번 더 확인";
        if (icon is not null) Icon = icon;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;          // 밝은 배경 + 강조색 버튼
        ShowInTaskbar = false;
        // DPI 스케일 — 96 DPI(비율 100%) 기준이었던 픽셀값을 실제 DPI(125%=120, 150%=144…)에 맞춰 늘림
        ClientSize = new Size(S(430), S(292));

        int y = UiStyle.ApplyCardChrome(this, "🔐", "한 번 더 확인", false, true, false, false);
        Controls.Add(new Label
        {
            Text = accountId + " 계정입니다.\n휴대폰 OTP 앱에 뜬 6자리를 넣으세요.",
            Location = new Point(S(30), y + S(14)), Size = new Size(S(370), S(44)),
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(90, 100, 115),
        });

        // Moves below the two-line message label: its top offset 14 plus its height 44, plus
        // spacing.
        y += S(66);
        _txt.Font = new Font("맑은 고딕", 20f);
        _txt.TextAlign = HorizontalAlignment.Center;
        _txt.MaxLength = 14;
        Controls.Add(UiStyle.RoundField(_txt, new Point(S(30), y), new Size(S(370), S(54)), background: Color.White, radius: 9));

        // "이 PC 는 30일 동안 묻지 않기" 선택 여부 — Remember 로 호출 측에 전달
        y += S(64);
        _chkRemember.Text = "이 PC 는 30일 동안 묻지 않기";
        _chkRemember.Location = new Point(S(32), y);
        _chkRemember.AutoSize = true;
        _chkRemember.Font = new Font("맑은 고딕", 9f);
        _chkRemember.ForeColor = Color.FromArgb(90, 100, 115);
        Controls.Add(_chkRemember);

        _lblMsg.Location = new Point(S(30), y + S(26));
        _lblMsg.Size = new Size(S(370), S(20));
        _lblMsg.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        _lblMsg.ForeColor = UiStyle.Danger;
        Controls.Add(_lblMsg);

        var btnOk = UiStyle.MakeCardButton("확인", new Point(S(30), y + S(52)), new Size(S(240), S(44)), UiStyle.Accent);
        // On a modal form, setting DialogResult closes it. AcceptButton lets Enter do the same.
        btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; };
        Controls.Add(btnOk);
        AcceptButton = btnOk;

        var btnCancel = UiStyle.MakeCardButton("취소", new Point(S(282), y + S(52)), new Size(S(118), S(44)), Color.FromArgb(110, 120, 135));
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; };
        Controls.Add(btnCancel);
        CancelButton = btnCancel;

        // 창이 뜨면 커서(포커스)를 바로 입력칸에
        Shown += (_, _) => { _txt.SelectAll(); _txt.Focus(); };
    }

    public void ShowError(string msg)
    {
        _lblMsg.Text = msg;
        // The wrong code is cleared so the next entry starts from an empty field.
        _txt.Clear();
    }
}
