/*
 * Builds a card dialog for editing one branch record and returns the edited copy. Fields sit on a
 * two-column grid, and each field's position is its row index times a DPI-scaled row height. When
 * a recent-download list is passed, the dialog is widened and a side pane shows a summary line and
 * a read-only grid of those downloads. Save checks the name, the join date and the arrears months,
 * then copies the record with the form's text. The task's value comes from the result closure,
 * which stays null unless Save passes every check.
 */
using Dalvavel.Admin;
using Dalvavel.Core;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
/// 지점정보 수정 창.
/// 아이디와 비밀번호는 여기서 수정하지 않습니다.
/// </summary>
internal static class BranchEditDialog
{
    /// <summary>
    /// showDue adds a ninth row for the arrears fields and 46 scaled pixels of height. A non-null
    /// recent list, even an empty one, adds the side pane. sum only feeds the pane's summary line.
    /// </summary>
    public static Task<AdminBranchService.BranchDetail> AskAsync(Form owner,
        AdminBranchService.BranchDetail d, bool showDue = false,
        List<AdminBranchService.RecentInstall>? recent = null,
        AdminBranchService.InstallSummary? sum = null)
    {
        // 크기는 모두 DPI 배율을 탑니다.
        int lfm(int v) => (int)(v * owner.CurrentDpi / 96f);

        // W is the width of the form area alone. At 144 DPI, lfm(760) gives 760 * 144 / 96 = 1140.
        int W = lfm(760);
        // Zero when there is no list, so the dialog is only W wide and no pane is built.
        int recentW = recent is not null ? lfm(640) : 0;

        // At 96 DPI the height is 566, or 612 when the arrears row is shown.
        Form dlg = UiStyle.MakeCardDialog(new Size(W + recentW, lfm(566) + (showDue ? lfm(46) : 0)));

        // AddCardBand returns the y just below the title band, and all rows below are placed from
        // it.
        int top = UiStyle.AddCardBand(dlg, "✏️", "지점 정보 수정", UiStyle.Accent);
        dlg.Controls.Add(new Label
        {
            Text = "아이디 " + d.Id + "   (아이디와 비밀번호는 여기서 바꾸지 않습니다)",
            Location = new Point(lfm(24), top + lfm(12)), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.White,
        });

        // Keeps the band's bottom edge, because top moves down by 44 next. The side pane starts at
        // this saved y.
        int bandTop = top;
        top += lfm(44);
        int rowH = lfm(46), labW = lfm(92), colW = lfm(244);

        // ----- 입력 칸들 -----
        TextBox inputs(string label, string value, int x, int row, int width = 0)
        {
            // Row 3 at 96 DPI lands at top + 138. The label sits 8 pixels lower so it lines up
            // with the 34-pixel field.
            int y = top + row * rowH;
            dlg.Controls.Add(new Label
            {
                Text = label, Location = new Point(x, y + lfm(8)), Size = new Size(labW, lfm(24)),
                Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = UiStyle.TitleNavy, BackColor = Color.White, TextAlign = ContentAlignment.MiddleLeft,
            });
            var b = new TextBox { Font = new Font("맑은 고딕", 10f), Text = value };
            dlg.Controls.Add(UiStyle.RoundField(b, new Point(x + labW, y), new Size(width > 0 ? width : colW, lfm(34)), fontSize: 9));
            return b;
        }

        // DropDown style lets the user type a value that is not in the list. Setting Text instead
        // of picking an item means a stored value outside the list is still shown.
        ComboBox Combo(string label, string[] items, string value, int x, int row)
        {
            int y = top + row * rowH;
            dlg.Controls.Add(new Label
            {
                Text = label, Location = new Point(x, y + lfm(8)), Size = new Size(labW, lfm(24)),
                Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = UiStyle.TitleNavy, BackColor = Color.White, TextAlign = ContentAlignment.MiddleLeft,
            });
            var b = new ComboBox { Font = new Font("맑은 고딕", 10f), DropDownStyle = ComboBoxStyle.DropDown };
            b.Items.AddRange(items);
            b.Text = value;
            dlg.Controls.Add(UiStyle.RoundField(b, new Point(x + labW, y), new Size(colW, lfm(34)), fontSize: 9));
            return b;
        }

        // At 96 DPI, col1 = 24 + 92 + 244 + 16 = 376. col1w = (376 + 92 + 244) - (24 + 92) = 596,
        // so a wide field runs from the first column's box to the end of the second column's box.
        int col0 = lfm(24), col1 = col0 + labW + colW + lfm(16), col1w = (col1 + labW + colW) - (col0 + labW);

        var tbName = inputs("지점명", d.BranchName, col0, 0);
        var tbPres = inputs("대표자", d.President, col1, 0);
        var tbCell = inputs("휴대폰", d.CellPhone, col0, 1);
        var tbPhone = inputs("전화", d.Phone, col1, 1);
        var tbAddr = inputs("주소", d.Address, col0, 2, col1w);
        var tbEmail = inputs("이메일", d.Email, col0, 3);
        var tbBirth = inputs("생년월일", d.BirthDate, col1, 3);
        var tbBiz = inputs("사업자번호", d.BusinessNumber, col0, 4);
        var tbType = inputs("업태/종목", d.BusinessType, col1, 4);
        var tbAcct = inputs("계좌", d.BankAccount, col0, 5, col1w);
        foreach (var d2 in new[] { tbCell, tbPhone, tbBiz, tbAcct, tbBirth }) InputHygiene.Digits(d2);

        // Channels holds tuples and only Item1 is offered. Whatever text the box holds is saved as
        // typed.
        var cbChannel = Combo("소속", AdminBranchService.Channels.Select(c => c.Item1).ToArray(), d.Channel, col0, 6);
        var cbCms = Combo("결제방식", AdminBranchService.CmsMethods, d.Cms, col1, 6);

        var tbFee = inputs("월요금", d.MonthlyFee, col0, 7);
        var tbDate = inputs("가입일", d.RegDate, col1, 7);

        // These stay null when showDue is false. Save then keeps the original DueMonths and
        // DueNote through ??.
        TextBox? tbDueM = null, tbDueN = null;
        if (showDue)
        {
            tbDueM = inputs("미수개월", d.DueMonths, col0, 8);
            tbDueN = inputs("미수메모", d.DueNote, col1, 8);
        }

        // Rows 0 to 7 are always used and row 8 only with arrears, so the buttons start one row
        // past the last used row plus an 8-pixel gap.
        int btnTop = top + (showDue ? 9 : 8) * rowH + lfm(8);

        var save = UiStyle.MakeCardButton("저  장", new Point(col0, btnTop), new Size(lfm(200), lfm(46)), UiStyle.Accent);
        save.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
        // This is written only by the Save handler and read by the closure passed to ShowAsync.
        AdminBranchService.BranchDetail? result = null;
        save.Click += (_, _) =>
        {
            // Only the name is required, and whitespace alone counts as empty. The saved text is
            // not trimmed.
            if (tbName.Text.Trim().Length == 0)
            {
                UiStyle.ShowNotice(dlg, "⚠️", "지점 정보 수정", "지점명은 비울 수 없습니다.", UiStyle.Warning);
                return;
            }
            // An empty join date is allowed. Any other text must parse with DateTime.TryParse
            // under the current culture, yet the raw text is stored, not the parsed date.
            if (tbDate.Text.Trim().Length > 0 && !DateTime.TryParse(tbDate.Text.Trim(), out _))
            {
                UiStyle.ShowNotice(dlg, "⚠️", "지점 정보 수정",
                    "가입일을 날짜로 읽을 수 없습니다.\n2018-07-16 처럼 적어주세요.", UiStyle.Warning);
                return;
            }
            if (tbDueM is not null && tbDueM.Text.Trim().Length > 0)
            {
                // Empty is allowed. Otherwise the value must be a whole number from 0 to 120
                // inclusive, so "121", "-1" and "3.5" are rejected.
                if (!int.TryParse(tbDueM.Text.Trim(), out var m) || m < 0 || m > 120)
                {
                    UiStyle.ShowNotice(dlg, "⚠️", "지점 정보 수정",
                        "미수개월은 0~120 사이 숫자로 적어주세요. (0 = 미수 없음)", UiStyle.Warning);
                    return;
                }
            }

            // 아이디와 비밀번호는 원래 값을 그대로 둡니다.
            result = d with
            {
                BranchName = tbName.Text, President = tbPres.Text, CellPhone = tbCell.Text,
                Phone = tbPhone.Text, Address = tbAddr.Text, Email = tbEmail.Text,
                BirthDate = tbBirth.Text, BusinessNumber = tbBiz.Text, BusinessType = tbType.Text,
                BankAccount = tbAcct.Text, Channel = cbChannel.Text, Cms = cbCms.Text,
                MonthlyFee = tbFee.Text, RegDate = tbDate.Text,
                DueMonths = tbDueM?.Text ?? d.DueMonths,
                DueNote = tbDueN?.Text ?? d.DueNote,
            };
            // result is set before closing, so ShowAsync reads the new record.
            dlg.Close();
        };
        dlg.Controls.Add(save);

        var cancel = UiStyle.MakeSoftButton("취  소", new Point(col0 + lfm(208), btnTop), new Size(lfm(160), lfm(46)));
        // Closing here leaves result as it was, which is null unless an earlier Save succeeded.
        cancel.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(cancel);

        // ===== 오른쪽 세로 칸: 최근 다운로드 =====
        // 이 매장이 받아 간 기록입니다. 구버전(VB6) 앱을 쓰는 곳은 기록이 없어서 비어 있으며 그 이유를 글로 적습니다.
        if (recent is not null)
        {
            var side = Color.FromArgb(244, 247, 251);
            // Placed at x = W, to the right of the form area, and runs from the band's bottom to
            // the bottom of the client area.
            var pane = new Panel
            {
                Location = new Point(W, bandTop), Size = new Size(recentW, dlg.ClientSize.Height - bandTop),
                BackColor = side, Padding = new Padding(lfm(14), lfm(12), lfm(16), lfm(16)),
            };
            var head = new Label
            {
                Text = "최근 다운로드", Dock = DockStyle.Top, Height = lfm(28),
                Font = new Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
                Padding = new Padding(lfm(2), lfm(4), 0, 0), BackColor = side,
            };

            // 숫자를 먼저 보여 줍니다 — 표 위에서 기록이 몇 건인지 알려 줍니다.
            string total = sum is null || sum.Total == 0 ? "기록 없음"
                : $"오늘 {sum.Today}건   ·   최근 7일 {sum.Last7Days}건   ·   전체 {sum.Total}건" +
                  (sum.Oldest is null ? "" : $"  ({sum.Oldest:MM-dd}부터)");

            // Shows "기록 없음" when sum is missing or its Total is 0. Otherwise it shows the today,
            // 7-day and total counts, plus the oldest record's month and day when Oldest is set.
            var totLabel = new Label
            {
                Text = total, Dock = DockStyle.Top, Height = lfm(24),
                Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(120, 132, 150),
                Padding = new Padding(lfm(2), 0, 0, lfm(4)), BackColor = side,
            };

            // Turning off user-added rows means Rows.Count is exactly the number of items in
            // recent, which the empty-grid message depends on.
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, MultiSelect = false, TabStop = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("맑은 고딕", 9.5f),
            };
            UiStyle.StyleGrid(grid, lfm(30));
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "at", HeaderText = "언제", Width = lfm(104) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "pc", HeaderText = "PC", Width = lfm(126) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "model", HeaderText = "받은 지도", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            // Sorting is turned off so rows stay in the order the list gives.
            foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            grid.Paint += (_, e) =>
            {
                // The hint is painted only when there are no rows. Its area starts under the
                // header, and Math.Max keeps its height at least 1 even when the grid is tiny.
                if (grid.Rows.Count > 0) return;
                // 헤더 아래 칸의 가운데에 놓습니다.
                var area = new Rectangle(0, grid.ColumnHeadersHeight,
                    grid.ClientSize.Width, Math.Max(1, grid.ClientSize.Height - grid.ColumnHeadersHeight));
                using Font msg = new Font("맑은 고딕", 9.5f);
                TextRenderer.DrawText(e.Graphics,
                    "최근 설치 기록이 없습니다.\n\n새 앱으로 받은 것만 남습니다(2026-08-11 부터).\n구버전(VB6) 앱을 쓰는 매장은 여기 안 나옵니다.",
                    msg, area, Color.FromArgb(160, 170, 185),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            };

            var tod = DateTime.Today;
            // An entry from today shows "오늘" plus the time. One from earlier this year shows
            // month, day and time, and one from a past year adds a two-digit year.
            foreach (var r in recent)
            {
                // 오늘 받은 것은 시각만, 며칠이 지났으면 날짜까지 붙입니다.
                string when = r.At.Date == tod ? "오늘 " + r.At.ToString("HH:mm")
                    : r.At.Year == tod.Year ? r.At.ToString("MM-dd HH:mm")
                    : r.At.ToString("yy-MM-dd HH:mm");
                // Rows.Add returns the new row's index, which is used to reach the row and style
                // it.
                int i = grid.Rows.Add(when, r.Pc, r.Model);
                var row = grid.Rows[i];
                // The tooltip adds the full timestamp with seconds, and lines for Detail and app
                // version only when those strings are non-empty.
                string full = r.Model + "\n" + r.At.ToString("yyyy-MM-dd HH:mm:ss")
                    + (r.Detail.Length > 0 ? "\n" + r.Detail : "")
                    + (r.AppVer.Length > 0 ? "\n앱 v" + r.AppVer : "");
                foreach (DataGridViewCell c in row.Cells) c.ToolTipText = full;
                // A failed download is shown in red. Only successful downloads from today turn
                // bold, so a failed one from today stays red and not bold.
                if (!r.Ok) row.DefaultCellStyle.ForeColor = UiStyle.Danger; // 끝까지 못 받은 것
                else if (r.At.Date == tod) row.DefaultCellStyle.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            }
            // Clears the default highlight on the first row. It is cleared again once the dialog
            // is shown.
            grid.ClearSelection();

            // 표를 둥근 테두리의 흰 칸 안에 넣습니다.
            var card = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Color.White,
                Padding = new Padding(lfm(1), lfm(4), lfm(1), lfm(4)),
            };
            // The border is drawn one pixel in from the right and bottom edges so that it is not
            // clipped.
            card.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var gp = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), lfm(10));
                using var pn = new Pen(Color.FromArgb(213, 224, 238));
                e.Graphics.DrawPath(pn, gp);
            };
            card.Controls.Add(grid);
            // Docking works in reverse z-order. Adding the card, then the summary, then the
            // heading puts the heading at the very top with the summary under it, and the card
            // fills the rest.
            pane.Controls.Add(card);
            pane.Controls.Add(totLabel);
            pane.Controls.Add(head);
            dlg.Controls.Add(pane);

            // 마지막 줄까지 온전히 보이도록 남는 높이만큼 아래 여백을 늘립니다.
            dlg.Shown += (_, _) =>
            {
                grid.ClearSelection();
                int rh = grid.RowTemplate.Height;
                // gap is the height left under the last whole row. For a 400-pixel grid with a
                // 30-pixel header and 30-pixel rows, (400 - 30) % 30 = 10, so the bottom padding
                // grows by 10 and the grid shrinks to exactly 12 rows.
                int gap = rh > 0 ? (grid.Height - grid.ColumnHeadersHeight) % rh : 0;
                if (gap > 0) card.Padding = new Padding(card.Padding.Left, card.Padding.Top,
                    card.Padding.Right, card.Padding.Bottom + gap);
            };
        }

        // Runs after every control is added, so the side pane is included too.
        InputHygiene.Apply(dlg);
        // The closure is read after the dialog closes, so it sees whatever Save stored.
        return UiStyle.ShowAsync(dlg, () => result, owner);
    }
}
