/*
 * Provides a date picker drawn as a rounded white box that shows the date as yyyy-MM-dd, with a
 * calendar glyph on the right and a border that changes colour on hover. A click opens a
 * borderless, topmost, non-modal popup form holding a MonthCalendar below the control, or above it
 * when it would run off the screen. Selecting a day writes it through Value, which keeps only the
 * date, repaints, and raises ValueChanged only when the day actually changes. The popup closes on
 * selection or when it loses activation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms
{
    /// <summary>
    /// 텍스트박스가 아닌 날짜 선택 컨트롤 — 흰 둥근 칸 안에 날짜가 보이고,
    /// 칸을 누르면 달력이 뜬다.
    /// </summary>
    internal sealed class DateField : Control
    {
        /// <summary>
        /// Raised only from the Value setter, after the repaint is requested, and only when the
        /// date part differs.
        /// </summary>
        public event EventHandler ValueChanged;

        private DateTime _value = DateTime.Today;
        /// <summary>날짜(시각 없음).</summary>
        public DateTime Value
        {
            get => _value;
            set
            {
                // Only the date parts are compared, so setting the same day with a different time
                // does nothing and raises no event.
                if (_value.Date == value.Date) return;
                _value = value.Date;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Set while the mouse is over the control; OnPaint then uses the accent colour for the
        /// border.
        /// </summary>
        private bool _hover;

        public DateField()
        {
            // ResizeRedraw repaints the rounded box at its new size. SupportsTransparentBackColor
            // is required for the Transparent BackColor below, which WinForms otherwise rejects.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = new Font("맑은 고딕", 9.5f);
            MouseEnter += (s, e) => { _hover = true; Invalidate(); };
            MouseLeave += (s, e) => { _hover = false; Invalidate(); };
            // A click anywhere on the control opens the calendar.
            Click += (s, e) => OpenCalendar();
        }

        /// <summary>
        /// Rounds to the nearest pixel, unlike the truncating S in the forms.
        /// </summary>
        private int S(float v) => (int)Math.Round(v * this.CurrentDpi / 96f);

        /// <summary>
        /// ShowDialog 대신 비모달 드롭다운으로 달력을 띄운다.
        /// </summary>
        private void OpenCalendar()
        {
            // Builds a new popup on each click; it is shown with Show, not ShowDialog, so the
            // caller is not blocked.
            var pop = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                TopMost = true,
                BackColor = Color.White,
            };
            var cal = new MonthCalendar
            {
                MaxSelectionCount = 1,
                SelectionStart = _value,
                Location = new Point(1, 1),
            };
            // Only a day the user actually picks is written back, and the popup closes right
            // after.
            cal.DateSelected += (s, e) =>
            {
                Value = e.Start;
                pop.Close();
            };
            var cs = cal.GetPreferredSize(Size.Empty);
            // Used only when the preferred size comes back under 180×150; each dimension is then
            // raised to at least 236×174. For example, 0×0 becomes 236×174.
            if (cs.Width < 180 || cs.Height < 150) cs = new Size(Math.Max(cs.Width, 236), Math.Max(cs.Height, 174));
            cal.Size = cs;
            pop.Controls.Add(cal);
            // With the calendar at (1,1), the extra 2 leaves a 1-pixel white margin on every side.
            pop.ClientSize = new Size(cs.Width + 2, cs.Height + 2);

            // 드롭다운 위치 — 화면 벗어나지 않게
            var at = PointToScreen(new Point(0, Height + 2));
            var wa = Screen.FromControl(this).WorkingArea;
            // If the popup would pass the bottom of the working area, it flips above the control,
            // ending 2 above its top.
            if (at.Y + pop.Height > wa.Bottom) at = PointToScreen(new Point(0, -pop.Height - 2));
            // Shifts the popup left so it ends 4 inside the right edge of the working area; the
            // top and left edges are not adjusted.
            if (at.X + pop.Width > wa.Right) at.X = wa.Right - pop.Width - 4;
            pop.Location = at;

            // Losing activation closes the popup; any exception thrown by Close here is swallowed.
            pop.Deactivate += (s, e) => { try { pop.Close(); } catch { } };
            // Owned by the containing form, so the popup stays tied to that window.
            pop.Show(FindForm());
            cal.Focus();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Emulates transparency by clearing with the parent's colour when it is opaque, and
            // with white otherwise.
            g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Width − 1 and Height − 1 keep the one-pixel border inside the client area.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = UiStyle.RoundedRect(r, S(9f)))
            using (var fill = new SolidBrush(Enabled ? Color.White : Color.FromArgb(240, 242, 246)))
            {
                g.FillPath(fill, path);
                using (var pen = new Pen(_hover && Enabled ? UiStyle.Accent : Color.FromArgb(205, 217, 233)))
                    g.DrawPath(pen, path);
            }

            // 날짜 텍스트 (왼쪽 정렬)
            var dFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.LeftAndRightPadding;
            // The text area stops 34 short of the right edge, leaving room for the icon.
            TextRenderer.DrawText(g, _value.ToString("yyyy-MM-dd"), Font,
                new Rectangle(S(10f), 0, Width - S(34f), Height),
                Enabled ? Color.FromArgb(40, 50, 70) : Color.FromArgb(150, 160, 175), dFlags);

            // 달력 아이콘(오른쪽) — Segoe UI Emoji
            using (var icoFont = new Font("Segoe UI Emoji", S(12f), GraphicsUnit.Pixel))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var ib = new SolidBrush(Enabled ? Color.FromArgb(120, 140, 170) : Color.FromArgb(185, 192, 203)))
                g.DrawString("\U0001F4C5", icoFont, ib,
                    new RectangleF(Width - S(26f), 0, S(22f), Height), sf);
        }
    }
}
