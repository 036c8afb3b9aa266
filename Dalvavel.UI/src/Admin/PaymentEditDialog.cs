/*
 * Shows a modal card for editing one branch's payment row and returns the edited CMS, monthly fee
 * and memo as a task. Every size and offset passes through a local DPI scaler, and the controls
 * sit on a three-row grid below the band header. The save handler checks the fee and writes the
 * captured result before it closes the dialog. ShowAsync receives a getter for that result rather
 * than the value, so it reads the result only after the dialog has closed, and any close other
 * than a valid save leaves it null.
 */
using System.Drawing;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using static Dalvavel.UI.Forms.UiStyle;

namespace Dalvavel.Admin;

// 결제 현황판에서 한 지점을 바꾸는 이 한 장.
internal static class PaymentEditDialog
{
    // 결과: (CMS, 월 이용료, 메모). 저장 버튼을 눌러야 값이 나오고, 닫으면 null.
    public static Task<(string cms, string fee, string memo)?> AskAsync(Form owner, AdminPaymentService.PaymentRow p)
    {
        (string cms, string fee, string memo)? result = null;

        // Converts design pixels at 96 DPI to the owner's current DPI; at 144 DPI, S(560) gives
        // 840.
        int S(int v) => (int)(v * owner.CurrentDpi / 96f);

        var dlg = MakeCardDialog(new Size(S(560), S(420)));
        // Every control below is placed relative to the y returned here, so changing the band
        // height moves all of them together.
        int y = AddCardBand(dlg, "💳", "결제 정보 수정", Accent);

        // 지점명·지점번호: 이 수정이 누구에 관한 건지 눈으로 확인한 뒤 저장
        dlg.Controls.Add(new Label
        {
            Text = p.BranchName,
            Location = new Point(S(24), y + S(12)),
            AutoSize = true,
            Font = new Font("맑은 고딕", 12F, FontStyle.Bold),
            ForeColor = TitleNavy, BackColor = Color.White
        });
        // The state text switches to the Danger colour while the branch is stopped, so a suspended
        // branch is obvious before saving.
        dlg.Controls.Add(new Label
        {
            Text = $"{p.Id}      {( p.IsStopped ? "사용정지 중" : "사용 중" )}",
            Location = new Point(S(26), y + S(42)),
            AutoSize = true,
            Font = new Font("맑은 고딕", 9.5F),
            ForeColor = p.IsStopped ? Danger : Color.FromArgb(110, 120, 135), BackColor = Color.White
        });

        // Row r of the grid starts at top + r * rowH, labels sit at col1, and fields start labW to
        // the right.
        int top = y + S(76);
        int rowH = S(50);
        int labW = S(96);
        int colW = S(300);
        int col1 = S(24);

        void RowLabel(string text, int row) => dlg.Controls.Add(new Label
        {
            Text = text,
            Location = new Point(col1, top + row * rowH + S(8)),
            Size = new Size(labW, S(24)),
            Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold),
            ForeColor = TitleNavy, BackColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        });

        RowLabel("", 0);
        // DropDown style lets the admin type a CMS value that is not in CmsOptions, and the
        // current p.Cms is shown even when the list lacks it.
        var cbCms = new ComboBox { Font = new Font("맑은 고딕", 10F), DropDownStyle = ComboBoxStyle.DropDown };
        cbCms.Items.AddRange(AdminPaymentService.CmsOptions.Cast<object>().ToArray());
        cbCms.Text = p.Cms;
        dlg.Controls.Add(RoundField(cbCms, new Point(col1 + labW, top), new Size(S(180), S(34))));

        RowLabel("", 1);
        var tbFee = new TextBox { Font = new Font("맑은 고딕", 10F), Text = p.Fee };
        dlg.Controls.Add(RoundField(tbFee, new Point(col1 + labW, top + rowH), new Size(S(180), S(34))));

        dlg.Controls.Add(new Label
        {
            Text = "원 (숫자만)",
            Location = new Point(col1 + labW + S(190), top + rowH + S(9)),
            AutoSize = true,
            Font = new Font("맑은 고딕", 9.5F),
            ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.White
        });

        RowLabel("", 2);
        var tbMemo = new TextBox
        {
            Font = new Font("맑은 고딕", 10F),
            Text = p.HasMemo ? p.Memo : "",
            PlaceholderText = "예: 2개월 미납 / 11월 20일 입금 완료 / 고객 요청 일시정지"
        };
        dlg.Controls.Add(RoundField(tbMemo, new Point(col1 + labW, top + 2 * rowH), new Size(colW + S(60), S(34))));
        // The hint sits in a fourth grid row, lifted slightly so it stays close to the memo field.
        dlg.Controls.Add(new Label
        {
            Text = "메모는 관리자만 봅니다. 지점 화면에 미납 안내를 띄우려면\n지점 관리 탭의 [개별 공지] 를 쓰세요.",
            Location = new Point(col1 + labW, top + 3 * rowH - S(4)),
            AutoSize = true,
            Font = new Font("맑은 고딕", 9F),
            ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.White
        });

        // The buttons go 44 scaled pixels below the start of the hint row, leaving room for its
        // two lines.
        int fy = top + 3 * rowH + S(44);
        var ok = MakeCardButton("저  장", new Point(col1, fy), new Size(S(180), S(46)), Accent);
        ok.Font = new Font("맑은 고딕", 11F, FontStyle.Bold);
        ok.Click += (s, e) =>
        {
            // Commas are removed first, so "55,000" passes as "55000"; an empty fee is allowed,
            // and the cleaned text is what gets returned, not the parsed number.
            var fee = tbFee.Text.Replace(",", "").Trim();
            if (fee.Length > 0 && !long.TryParse(fee, out _))
            {
                // On a bad fee, such as "5만", the notice appears and the dialog stays open with
                // result still null.
                ShowNotice(dlg, "⚠️", "결제 정보 저장", "월 이용료는 숫자로 넣어주세요.", Warning);
                return;
            }
            // Result must be set before Close, because ShowAsync reads it through the getter once
            // the dialog closes.
            result = (cbCms.Text, fee, tbMemo.Text);
            dlg.Close();
        };
        dlg.Controls.Add(ok);

        var cancel = MakeSoftButton("취  소", new Point(col1 + S(188), fy), new Size(S(150), S(46)));
        // Cancel closes without touching result, so the caller receives null, the same as closing
        // the window.
        cancel.Click += (s, e) => dlg.Close();
        dlg.Controls.Add(cancel);

        return ShowAsync(dlg, () => result, owner);
    }
}
