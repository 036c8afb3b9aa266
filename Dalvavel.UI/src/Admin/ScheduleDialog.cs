/*
 * Shows a borderless, DPI-scaled dialog for scheduling a branch's suspension or termination,
 * optionally prefilled from an existing schedule row. The constructor builds a white rounded card
 * holding an action dropdown, a due-date picker with a reset button, an explanation panel and a
 * note box. It advances a running y offset row by row to size that card, then sizes the window and
 * right-aligns the buttons beneath it. The caller reads the outcome after the dialog closes:
 * Result is filled only by Save, Canceled only by the cancel-schedule button, and both of those
 * leave DialogResult as OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using static Dalvavel.Core.Services.BranchScheduleService;

namespace Dalvavel.Admin;

/// <summary>
/// 정지·해지 예약 창.
/// 이미 예약이 있다면 바꿀지 지울지도 이 창에서 한다.
/// </summary>
public sealed class ScheduleDialog : Form
{
    private readonly DateTimePicker _date = new();
    private readonly ComboBox _action = new();
    private readonly TextBox _note = new();

    /// <summary>
    /// Stays null unless Save is clicked; the due date is stored with its time part dropped and the
    /// note trimmed.
    /// </summary>
    public (string action, DateTime due, string note)? Result { get; private set; }
    /// <summary>
    /// Set only by the cancel-schedule button, which also returns OK, so callers must check this
    /// before reading Result.
    /// </summary>
    public bool Canceled { get; private set; }

    public ScheduleDialog(string branchName, BranchScheduleService.Row? already, DateTime? signup = null)
    {
        Text = "정지·해지 예약";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(244, 247, 251);
        ShowInTaskbar = false;
        KeyPreview = true;
        // Escape closes as Cancel even while a child control has focus, because KeyPreview routes
        // keys to the form first.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };

        // The returned value is used as the top offset for the card, so the card starts below the
        // chrome.
        int padT = UiStyle.ApplyCardChrome(this, "🗓", "정지·해지 예약      " + branchName, true, true);

        Panel card = new() { BackColor = Color.White, Parent = this };
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using GraphicsPath gp = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), S(16));
            using Pen pn = new(Color.FromArgb(212, 222, 236), 1.4f);
            e.Graphics.DrawPath(pn, gp);
        };

        // All layout numbers are design pixels at 96 DPI passed through S; input fields start at
        // valueX, a fixed indent past the labels.
        int padX = S(24);
        int actionW = S(150);
        int valueX = padX + S(84);
        int rowH = S(40);
        int gap = S(16);
        int y = S(22);

        Label Field(string t, int top)
        {
            return new Label
            {
                Text = t, Location = new Point(padX, top + S(10)), AutoSize = true,
                Parent = card, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy
            };
        }

        Field("", y);
        _action.DropDownStyle = ComboBoxStyle.DropDownList;
        _action.Font = new Font("맑은 고딕", 10.5f);
        _action.Items.AddRange(new object[] { "정지", "해지" });
        // Prefills the action from the existing schedule, otherwise defaults to the first option.
        _action.SelectedItem = already?.Action ?? "정지";
        UiStyle.RoundField(_action, new Point(valueX, y), new Size(actionW, rowH), corner: 9).Parent = card;

        Label hint = new()
        {
            Text = "정지는 잠시 쉬는 것, 해지는 아주 그만두는 것입니다.",
            Location = new Point(valueX + S(150 + 12), y + S(12)), AutoSize = true, Parent = card,
            Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(120, 130, 145)
        };

        y += rowH + gap;
        Field("", y);
        _date.Format = DateTimePickerFormat.Custom;
        _date.CustomFormat = "yyyy년 M월 d일 (ddd)";
        _date.Font = new Font("맑은 고딕", 10.5f);
        // The picker cannot go before today, and the paid date is clamped to today next because
        // assigning a Value below MinDate throws.
        _date.MinDate = DateTime.Today;
        DateTime paid = PaidUntil(signup);
        if (paid < DateTime.Today) paid = DateTime.Today;
        // An existing schedule's due date takes precedence over the computed paid date.
        _date.Value = already?.Due ?? paid;
        var dateBox = UiStyle.RoundField(_date, new Point(valueX, y), new Size(S(230), rowH), corner: 9);
        dateBox.Parent = card;

        var resetBtn = UiStyle.MakeSoftButton("만료일로", new Point(valueX + S(230 + 12), y), new Size(S(104), rowH));
        resetBtn.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        resetBtn.Parent = card;
        // Resets to the clamped paid date captured above, not to the existing schedule's date.
        resetBtn.Click += (_, _) => _date.Value = paid;

        y += rowH + S(10);

        // 왜 이 날인지 보여준다.
        string why = signup != null && signup.Value.Year >= 2005
            ? $"가입일 {signup.Value:yyyy년 M월 d일}  →  낸 돈으로 쓰는 마지막 날 {paid:M월 d일}"
            : "가입일을 알 수 없어 이번 달 말일로 잡았습니다";
        // The initial width matches the date box plus the reset button; it is widened later once
        // the card's real width is known.
        Panel info = new() { Parent = card, Height = S(56), Top = y, Left = valueX, Width = S(230 + 12 + 104) };
        info.Paint += (_, e) =>
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, info.Width - 1, info.Height - 1), S(10));
            using var bg = new SolidBrush(Color.FromArgb(243, 248, 254));
            using var pen = new Pen(Color.FromArgb(214, 230, 246));
            g.FillPath(bg, path); g.DrawPath(pen, path);
            using var emoji = new Font("Segoe UI Emoji", 9.5f);
            using var head = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            using var body = new Font("맑은 고딕", 9f);
            TextRenderer.DrawText(g, "💡", emoji, new Point(S(12), S(9)), Color.FromArgb(30, 86, 160));
            TextRenderer.DrawText(g, why, head, new Point(S(34), S(9)), Color.FromArgb(30, 86, 160));
            TextRenderer.DrawText(g, "이 날까지는 그대로 쓰고, 다음 날부터 막힙니다.", body,
                new Point(S(34), S(30)), Color.FromArgb(96, 110, 130));
        };
        y += info.Height + gap;

        Field("", y);
        _note.Font = new Font("맑은 고딕", 10f);
        _note.Text = already?.Note ?? "";
        _note.PlaceholderText = "왜 거는지 한 줄 (예: 8월까지만 쓰겠다고 전화 주심)";
        var noteBox = UiStyle.RoundField(_note, new Point(valueX, y), new Size(S(230 + 12 + 104), rowH), corner: 9);
        noteBox.Parent = card;

        y += rowH + S(22);
        // The card height is the y reached after the last row plus its bottom padding.
        int cardH = y;

        // ── 버튼 줄 ─────────────────────────────────────────────────────
        int btnH = S(46);
        int cardTop = padT + S(14);
        int btnTop = cardTop + cardH + S(16);

        Button save = UiStyle.MakeCardButton("🗓  예약 저장", Point.Empty,
            new Size(S(150), btnH), UiStyle.Accent);
        save.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        save.Click += (_, _) =>
        {
            // Falls back to the first action if nothing is selected.
            Result = (_action.SelectedItem?.ToString() ?? "정지", _date.Value.Date, _note.Text.Trim());
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(save);

        Button? clear = null;
        // The cancel-schedule button is added only when there is an existing schedule to remove.
        if (already is not null)
        {
            clear = UiStyle.MakeSoftButton("예약 취소", Point.Empty, new Size(S(120), btnH));
            clear.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
            clear.Click += (_, _) => { Canceled = true; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(clear);
        }

        Button close = UiStyle.MakeSoftButton("닫기", Point.Empty, new Size(S(100), btnH));
        close.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(close);
        CancelButton = close;

        // The width is at least S(600); at 96 DPI the other term is 108 + 360 + 24 = 492, so 600
        // wins.
        int clientW = Math.Max(S(600), valueX + S(360) + padX);
        ClientSize = new Size(clientW, btnTop + btnH + S(16));
        card.SetBounds(S(14), cardTop, ClientSize.Width - S(28), cardH);
        // Recomputed from the card's final client width so the info panel and note box stretch to
        // the right padding.
        int innerW = card.ClientSize.Width - valueX - padX;
        info.Width = innerW;
        noteBox.Width = innerW;
        // The hint is shown only if it fits to the right of the action box with an 8-pixel margin
        // to spare.
        hint.Visible = card.ClientSize.Width - hint.Left > hint.PreferredWidth + S(8);

        // Buttons are placed right to left from the right margin, each step moving left by the
        // button width plus an 8-pixel gap, so Close is rightmost and Save leftmost.
        int rx = ClientSize.Width - S(14);
        close.Location = new Point(rx - close.Width, btnTop); rx -= close.Width + S(8);
        if (clear is not null) { clear.Location = new Point(rx - clear.Width, btnTop); rx -= clear.Width + S(8); }
        save.Location = new Point(rx - save.Width, btnTop);
    }

    /// <summary>
    /// Scales by the current DPI over 96 and truncates; for example, at 144 DPI, S(24) is 36 and
    /// S(15) is 22.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);
}
