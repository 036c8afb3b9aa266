/*
 * Shows a fixed-size dialog listing one branch's past edits, and shows the chosen edit's before
 * and after values on the right. The constructor fills the list from the rows it is given, in the
 * same order. ShowDetail then uses the list's selected index directly as an index into _rows, so
 * the two must stay aligned. Every pixel size goes through S so the layout scales with the display
 * DPI.
 */
using System.Drawing.Drawing2D;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

internal sealed class BranchHistoryDialog : Form
{
    /// <summary>
    /// Scales a 96-DPI design size to the current DPI, truncating; at 144 DPI, S(900) = 900 * 144 /
    /// 96 = 1350.
    /// </summary>
    int S(int v) => (int)(v * this.CurrentDpi / 96f);
    readonly ListBox _list = new();
    readonly Panel _detail = new();
    /// <summary>
    /// Same order as the list items, so list index i shows _rows[i].
    /// </summary>
    List<AdminBranchService.HistoryRow> _rows = new();

    public BranchHistoryDialog(string branchName, string branchId, List<AdminBranchService.HistoryRow> rows)
    {
        _rows = rows;
        Text = "변경 이력";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; BackColor = Color.White;
        ClientSize = new Size(S(900), S(560));
        int top = UiStyle.AddCardBand(this, "📜", "변경 이력", UiStyle.Accent) + S(14);

        Controls.Add(new Label { Text = $"{branchName}  ({branchId})", Location = new Point(S(20), top), AutoSize = true,
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, BackColor = Color.White });
        top += S(26);
        Controls.Add(new Label { Text = rows.Count > 0
            ? "왼쪽에서 한 줄을 고르면 그때의 옛 정보가 오른쪽에 나옵니다."
            : "아직 남은 이력이 없습니다. 이력을 남기기 시작한 뒤로 바뀐 적이 없는 지점입니다.",
            Location = new Point(S(20), top), AutoSize = true, Font = new Font("맑은 고딕", 9.5f),
            ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.White });
        top += S(28);

        _list.Location = new Point(S(20), top);
        // Subtracting S(74) leaves room below the list for the close button, which sits S(56)
        // above the bottom edge.
        _list.Size = new Size(S(360), ClientSize.Height - top - S(74));
        _list.Font = new Font("맑은 고딕", 9.5f);
        _list.BorderStyle = BorderStyle.FixedSingle;
        _list.SelectedIndexChanged += (_, _) => ShowDetail();
        Controls.Add(_list);

        _detail.Location = new Point(S(396), top);
        // The panel width is set here, before the first row is selected below, because ShowDetail
        // sizes its value labels from _detail.Width.
        _detail.Size = new Size(ClientSize.Width - S(416), _list.Height);
        _detail.BackColor = Color.FromArgb(248, 250, 253);
        _detail.AutoScroll = true;
        // Draws a rounded border inset by one pixel so the right and bottom edges stay inside the
        // panel.
        _detail.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var g = UiStyle.RoundedRect(new Rectangle(0, 0, _detail.Width - 1, _detail.Height - 1), S(10));
            using var pen = new Pen(Color.FromArgb(219, 227, 239));
            e.Graphics.DrawPath(pen, g);
        };
        Controls.Add(_detail);

        foreach (var r in rows)
            _list.Items.Add($"{r.When}   [{r.Kind}]   {r.Summary}");
        // Selecting the first row raises SelectedIndexChanged, so the detail panel is already
        // filled when the dialog opens.
        if (rows.Count > 0) _list.SelectedIndex = 0;

        var close = UiStyle.MakeCardButton("닫 기", new Point(ClientSize.Width - S(140), ClientSize.Height - S(56)),
            new Size(S(120), S(40)), UiStyle.Accent);
        close.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        close.Click += (_, _) => Close();
        Controls.Add(close);
        // The close button is both accept and cancel, so Enter and Esc both close the dialog.
        AcceptButton = close; CancelButton = close;
    }

    void ShowDetail()
    {
        // Removes the previous selection's labels before the new ones are added.
        _detail.Controls.Clear();
        int i = _list.SelectedIndex;
        // Returns with an empty panel when nothing is selected or the index falls outside _rows.
        if (i < 0 || i >= _rows.Count) return;
        var r = _rows[i];
        int y = S(16);
        // Adds a caption and value pair at the current y and moves y down by S(30). Blank or
        // whitespace-only values show a lighter placeholder in regular weight instead of bold.
        void Row(string cap, string val)
        {
            _detail.Controls.Add(new Label { Text = cap, Location = new Point(S(16), y), Size = new Size(S(110), S(22)),
                Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.Transparent });
            _detail.Controls.Add(new Label { Text = val.Trim().Length > 0 ? val : "(없음)", Location = new Point(S(132), y),
                AutoSize = true, MaximumSize = new Size(_detail.Width - S(160), 0),
                Font = new Font("맑은 고딕", 9.5f, val.Trim().Length > 0 ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = val.Trim().Length > 0 ? UiStyle.TitleNavy : Color.FromArgb(170, 180, 195),
                BackColor = Color.Transparent });
            y += S(30);
        }

        _detail.Controls.Add(new Label { Text = $"{r.When} 에 바뀌기 전 모습", Location = new Point(S(16), y), AutoSize = true,
            Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(170, 100, 20), BackColor = Color.Transparent });
        y += S(34);
        Row("지점명", r.OldName); Row("대표자", r.OldPresident); Row("사업자번호", r.OldBizNo);
        Row("휴대폰", r.OldCell); Row("전화", r.OldPhone); Row("이메일", r.OldEmail);
        Row("주소", r.OldAddr); Row("출금계좌", r.OldAccount); Row("업태/종목", r.OldBizType); Row("생년월일", r.OldBirth);

        y += S(8);
        _detail.Controls.Add(new Label { Text = "바뀐 뒤", Location = new Point(S(16), y), AutoSize = true,
            Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = UiStyle.Success, BackColor = Color.Transparent });
        y += S(34);
        // Only three new values are shown against ten old ones; the memo row appears only when the
        // memo is not blank.
        Row("지점명", r.NewName); Row("대표자", r.NewPresident); Row("사업자번호", r.NewBizNo);
        if (r.Memo.Trim().Length > 0) Row("메모", r.Memo);
    }
}
