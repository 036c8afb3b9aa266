/*
 * A modal dialog that offers two choices for a named model and automatically picks the first one
 * after an eight-second countdown. It builds two clickable option cards that draw their own
 * rounded frames and icons. A 100 ms WinForms timer counts down, and a label shows the remaining
 * seconds. Clicking a card sets Choice to 1 or 2 and closes the dialog. The close button and
 * Escape leave Choice at 0. When the timer runs out, Choice becomes 1, AutoPicked becomes true and
 * DialogResult becomes OK. Every pixel value is written for 96 DPI and scaled through ScaleDpi or
 * a local copy of it.
 */
using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms
{
    public sealed class EolChoiceForm : Form
    {
        public int Choice { get; private set; }

        static readonly Color Green = Color.FromArgb(28, 122, 60);
        static readonly Color Ink = Color.FromArgb(50, 55, 65);
        static readonly Color SubInk = Color.FromArgb(120, 128, 140);
        /// <summary>
        /// Converts a 96-DPI layout value to the form's current DPI, truncating the result: at 144
        /// DPI, 660 becomes 990.
        /// </summary>
        private int ScaleDpi(int v) => (int)(v * this.CurrentDpi / 96f);

        public EolChoiceForm(string modelName)
        {
            UiStyle.ApplyCardDialogStyle(this, new Size(ScaleDpi(660), ScaleDpi(392)));
            KeyPreview = true;
            // Escape closes without calling StopCountdown itself; OnFormClosed stops the timer
            // instead.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            Controls.Add(new Label
            {
                Text = "무엇을 해 드릴까요?",
                Font = new Font("맑은 고딕", 14f, FontStyle.Bold),
                ForeColor = UiStyle.TitleNavy,
                Location = new Point(ScaleDpi(30), ScaleDpi(24)),
                AutoSize = true,
                BackColor = Color.White,
            });

            var pill = new Label
            {
                Text = "  " + modelName + "  ",
                Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = UiStyle.TitleNavy,
                BackColor = Color.FromArgb(234, 240, 249),
                AutoSize = true,
                Location = new Point(ScaleDpi(30), ScaleDpi(62)),
                Padding = new Padding(ScaleDpi(6), ScaleDpi(4), ScaleDpi(6), ScaleDpi(4)),
            };
            // The label is AutoSize, so it resizes whenever its text or font settles. Each resize
            // rebuilds the rounded clipping region so the pill shape follows the label's actual
            // size.
            pill.Resize += (s, e) =>
            {
                using var pg = UiStyle.RoundedRect(new Rectangle(0, 0, pill.Width, pill.Height), ScaleDpi(10));
                pill.Region = new Region(pg);
            };
            Controls.Add(pill);

            Controls.Add(new Label
            {
                Text = "안전운행(단속) 구간 자료는 계속 새로 나옵니다. 지도가 이미 든 메모리라면 오른쪽이 몇 초로 빠릅니다.",
                Font = new Font("맑은 고딕", 9f),
                ForeColor = SubInk,
                Location = new Point(ScaleDpi(30), ScaleDpi(96)),
                AutoSize = true,
                BackColor = Color.White,
            });

            MakeOptionCard(1, new Point(ScaleDpi(30), ScaleDpi(128)), UiStyle.Accent,
                IconKind.Map, "지도받기",
                "지도를 내려받아\n메모리에 설치합니다", null);
            MakeOptionCard(2, new Point(ScaleDpi(338), ScaleDpi(128)), Green,
                IconKind.Shield, "안전운행 구간만",
                "단속 · 안전운행 구간 자료만\n몇 초 만에 새로 넣습니다", "빠름");

            // The button is placed 140 px left of the dialog's right edge and 60 px above its
            // bottom edge, with both measured from the same 660×392 size passed to
            // ApplyCardDialogStyle.
            var b = UiStyle.MakeCardButton("닫기", new Point(ScaleDpi(660) - ScaleDpi(140), ScaleDpi(392) - ScaleDpi(60)),
                new Size(ScaleDpi(112), ScaleDpi(44)), UiStyle.CancelGray);
            // Stopping first blanks the countdown text, so a tick cannot fire and set the
            // auto-pick result while the form is closing.
            b.Click += (s, e) => { StopCountdown(); Close(); };
            Controls.Add(b);

            _countLabel = new Label
            {
                Font = new Font("맑은 고딕", 11.5f, FontStyle.Bold),
                ForeColor = UiStyle.Danger,
                AutoSize = true,
                BackColor = Color.White,
                Location = new Point(ScaleDpi(30), ScaleDpi(392) - ScaleDpi(50)),
            };
            Controls.Add(_countLabel);
            _hintLabel = new Label
            {
                Font = new Font("맑은 고딕", 8.5f),
                ForeColor = SubInk,
                AutoSize = true,
                BackColor = Color.White,
                Location = new Point(ScaleDpi(30), ScaleDpi(392) - ScaleDpi(46)),
            };
            Controls.Add(_hintLabel);
            // This is the right limit for the hint label, 10 px left of the close button, and
            // ShowRemain uses it. It must be set before StartCountdown, because that method
            // positions the hint immediately.
            _hintRight = b.Left - ScaleDpi(10);

            StartCountdown();
        }

        /// <summary>
        /// The countdown counts 100 ms ticks, so this is 80 ticks in total.
        /// </summary>
        const int AutoMapSeconds = 8;
        int _remainTicks;
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        Label _countLabel;
        Label _hintLabel;
        int _hintRight;
        /// <summary>
        /// This flag makes StopCountdown idempotent, which matters because the close button, the
        /// final tick and OnFormClosed can all call it.
        /// </summary>
        bool _timerStopped;
        public bool AutoPicked { get; private set; }

        void StartCountdown()
        {
            // Calls ShowRemain once before the timer starts so the first text appears without
            // waiting for the first tick.
            _remainTicks = AutoMapSeconds * 10;
            ShowRemain();
            _timer.Interval = 100;
            _timer.Tick += (s, e) =>
            {
                _remainTicks -= 1;
                // The auto pick is the only path that sets DialogResult to OK; a card click sets
                // Choice and closes without setting it.
                if (_remainTicks <= 0)
                {
                    StopCountdown();
                    Choice = 1;
                    AutoPicked = true;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                ShowRemain();
            };
            _timer.Start();
        }

        void ShowRemain()
        {
            int S(int v) => (int)(v * this.CurrentDpi / 96f);
            if (_countLabel == null) return;
            // Rounds the ticks up to whole seconds: 80 through 71 ticks show 8, 70 shows 7, and 1
            // tick still shows 1 rather than 0.
            int secs = (_remainTicks + 9) / 10;
            _countLabel.Text = $"{secs}초 후 [지도받기] 로 진행합니다";
            if (_hintLabel == null) return;
            _hintLabel.Text = "다른 것을 하시려면 지금 골라 주세요";
            // The hint goes 8 px right of the countdown text. If it would cross _hintRight, it is
            // pulled left so it ends there, but never further left than the 30 px margin.
            int x = _countLabel.Right + S(8);
            if (x + _hintLabel.Width > _hintRight) x = Math.Max(S(30), _hintRight - _hintLabel.Width);
            _hintLabel.Left = x;
        }

        void StopCountdown()
        {
            if (_timerStopped) return;
            _timerStopped = true;
            _timer.Stop();
            if (_countLabel != null) _countLabel.Text = "";
            if (_hintLabel != null) _hintLabel.Text = "";
        }

        /// <summary>
        /// Stops the countdown for every way of closing, then disposes the timer, which this form
        /// owns.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            StopCountdown();
            _timer.Dispose();
            base.OnFormClosed(e);
        }

        void MakeOptionCard(int pick, Point at, Color accent, IconKind icon,
            string title, string desc, string badge)
        {
            // This flag is shared by the Paint, MouseEnter and MouseLeave handlers for this one
            // card.
            bool hover = false;
            int S(int v) => (int)(v * this.CurrentDpi / 96f);   // local DPI scale
            var card = new Panel { Location = at, Size = new Size(S(292), S(186)), BackColor = Color.White };

            card.Paint += (s, e) =>
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                // The rectangle is one pixel smaller in each direction so the 1–2 px outline is
                // not clipped at the panel's right and bottom edges.
                using var p = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), S(14));
                // On hover, the background is the accent colour at alpha 16 out of 255, a faint
                // tint; otherwise it is a fixed near-white.
                using var b = new SolidBrush(hover ? Color.FromArgb(16, accent) : Color.FromArgb(250, 251, 253));
                g.FillPath(b, p);
                using var bd = new Pen(hover ? accent : Color.FromArgb(216, 222, 230), hover ? 2 : 1);
                g.DrawPath(bd, p);
                using var ab = new SolidBrush(accent);
                // Draws the short accent bar across the top-left of the card.
                using var ac = UiStyle.RoundedRect(new Rectangle(S(18), S(14), S(44), S(5)), S(2));
                g.FillPath(ab, ac);
                DrawIcon(g, icon, accent, new Rectangle(S(20), S(32), S(48), S(48)), S(2));
            };

            var t = new Label
            {
                Text = title, Font = new Font("맑은 고딕", 13f, FontStyle.Bold), ForeColor = Ink,
                AutoSize = true, BackColor = Color.Transparent, Location = new Point(S(20), S(92)),
            };
            var d = new Label
            {
                Text = desc, Font = new Font("맑은 고딕", 9.5f), ForeColor = SubInk,
                AutoSize = true, BackColor = Color.Transparent, Location = new Point(S(21), S(124)),
            };
            card.Controls.Add(t);
            card.Controls.Add(d);

            if (badge != null)
            {
                var lblBadge = new Label
                {
                    Text = badge, Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
                    ForeColor = Color.White, BackColor = accent, AutoSize = true,
                    Padding = new Padding(S(7), S(3), S(7), S(3)),
                    Location = new Point(card.Width - S(64), S(16)),
                };
                // Rounds the badge's corners each time it resizes, using the same technique as the
                // pill label in the constructor.
                lblBadge.Resize += (s, e) =>
                {
                    using var pp = UiStyle.RoundedRect(new Rectangle(0, 0, lblBadge.Width, lblBadge.Height), S(9));
                    lblBadge.Region = new Region(pp);
                };
                card.Controls.Add(lblBadge);
                // The badge is brought in front of the title and description labels because it may
                // overlap them.
                lblBadge.BringToFront();
            }

            // Wires a control so that clicking it records this card's pick number and closes the
            // form, and entering it turns on the hover look.
            void HookClick(Control c)
            {
                c.Cursor = Cursors.Hand;
                c.Click += (s, e) => { Choice = pick; Close(); };
                c.MouseEnter += (s, e) => { if (!hover) { hover = true; card.Invalidate(); } };
            }
            HookClick(card);
            // This runs after every child control, including the badge, has been added, so clicks
            // anywhere on the card count as a pick.
            foreach (Control c in card.Controls) HookClick(c);
            // Moving the pointer onto a child label raises MouseLeave on the card. The cursor
            // position check keeps the hover look on until the pointer has really left the card's
            // area.
            card.MouseLeave += (s, e) =>
            {
                if (!card.ClientRectangle.Contains(card.PointToClient(Cursor.Position)))
                { hover = false; card.Invalidate(); }
            };

            Controls.Add(card);
        }

        enum IconKind { Map, Shield }

        static void DrawIcon(Graphics g, IconKind kind, Color accent, Rectangle r, int penW)
        {
            using var pen = new Pen(accent, penW) { LineJoin = LineJoin.Round };
            if (kind == IconKind.Map)
            {
                // The map icon is a folded map with three panels whose top and bottom edges zigzag
                // by off. In a 48 px box, w is 16 and off is 8.
                int w = r.Width / 3, off = r.Height / 6;
                var pts = new[]
                {
                    new Point(r.Left, r.Top + off), new Point(r.Left + w, r.Top),
                    new Point(r.Left + 2 * w, r.Top + off), new Point(r.Right, r.Top),
                    new Point(r.Right, r.Bottom - off), new Point(r.Left + 2 * w, r.Bottom),
                    new Point(r.Left + w, r.Bottom - off), new Point(r.Left, r.Bottom),
                };
                using var p = new GraphicsPath();
                p.AddPolygon(pts);
                using var fill = new SolidBrush(Color.FromArgb(26, accent));
                g.FillPath(fill, p);
                g.DrawPolygon(pen, pts);
                // These two lines are the fold creases between the panels: pts[1]→pts[6] and
                // pts[2]→pts[5].
                g.DrawLine(pen, pts[1], pts[6]);
                g.DrawLine(pen, pts[2], pts[5]);
                using var pin = new SolidBrush(accent);
                // The pin is a sixth of the box width, but at least 4 px. It is centred in the
                // middle panel at r.Left + 1.5w: 8 px wide at left+24 in a 48 px box.
                int ps = Math.Max(4, r.Width / 6);
                g.FillEllipse(pin, r.Left + w + w / 2 - ps / 2, r.Top + r.Height / 2 - ps / 2, ps, ps);
            }
            else
            {
                int cx = r.Left + r.Width / 2;
                // The shield outline has six points: a peaked top, straight sides down to half
                // height, and a point at the bottom centre.
                var pts = new[]
                {
                    new Point(r.Left, r.Top + r.Height / 8), new Point(cx, r.Top),
                    new Point(r.Right, r.Top + r.Height / 8), new Point(r.Right, r.Top + r.Height / 2),
                    new Point(cx, r.Bottom), new Point(r.Left, r.Top + r.Height / 2),
                };
                using var p = new GraphicsPath();
                p.AddPolygon(pts);
                using var fill = new SolidBrush(Color.FromArgb(26, accent));
                g.FillPath(fill, p);
                g.DrawPolygon(pen, pts);
                // The check mark is drawn 1 px thicker than the outline, with round caps, so it
                // stands out inside the shield.
                using var ck = new Pen(accent, penW + 1) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                g.DrawLines(ck, new[]
                {
                    new Point(cx - r.Width / 4, r.Top + r.Height * 4 / 10),
                    new Point(cx - r.Width / 12, r.Top + r.Height * 11 / 20),
                    new Point(cx + r.Width * 3 / 10, r.Top + r.Height / 5),
                });
            }
        }
    }
}
