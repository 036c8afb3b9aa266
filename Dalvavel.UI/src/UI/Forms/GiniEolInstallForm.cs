/*
 * Builds a fixed-size Korean-language confirmation dialog that tells the user a map and firmware
 * will be copied onto the memory card from files already stored, and records whether they chose to
 * go ahead. The constructor places every control in order, from the title, info band and two
 * content cards to the warning band, footnote and buttons, and scales all positions through Px so
 * the 96-DPI layout grows with the display. The two bands and the cards draw their own rounded
 * backgrounds and icons in Paint handlers, using the static Draw helpers. The caller reads
 * Accepted once the dialog has closed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms
{
    /// <summary>
    /// 기이니·이스타바이오(신형) 전용: 제조사 업데이터가 막혀 있어 본사가 미리 받아 둔 지도·굽기 파일로 받는 경로.
    /// 받기 폼과 같은 제목줄·안내판·카드 아랫글 톤으로 맞춘다.
    /// </summary>
    public sealed class GiniEolInstallForm : Form
    {
        /// <summary>
        /// Only the confirm button sets this to true; Escape, Cancel and closing the window any
        /// other way leave it false.
        /// </summary>
        public bool Accepted { get; private set; }
        // 고객 화면은 업체명을 쓰지 않는다: 제조사 도구는 "우리가 받은 게 아니라 막혀서 못 받은" 주체라 중립 표현.
        private static readonly Color Ink = Color.FromArgb(50, 55, 65);
        /// <summary>
        /// Secondary text colour, shared by the model name, the band subtitles, the card bodies and
        /// the footnote.
        /// </summary>
        private static readonly Color SubInk = Color.FromArgb(120, 128, 140);
        private static readonly Color Green = Color.FromArgb(28, 122, 60);
        /// <summary>
        /// Scales a 96-DPI design value by CurrentDpi and truncates the result, so at 120 DPI
        /// Px(30) = 37 (37.5 cut down) and Px(700) = 875.
        /// </summary>
        private int Px(int v) => (int)(v * this.CurrentDpi / 96f);

        /// <summary>
        /// mapDate, note and driveText are read through .Length, so none of them may be null; an
        /// empty string means "use the default text".
        /// </summary>
        public GiniEolInstallForm(string modelName, string mapDate, string note, string driveText)
        {
            // The card size set here, 700×516 design units, is the frame the fixed coordinates
            // below are laid out against: the right edge of the content is 30 + 640 = 670.
            UiStyle.ApplyCardDialogStyle(this, new Size(Px(700), Px(516)));
            // KeyPreview lets the form see Escape even when a button has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // 제목줄(화이트 바탕, 네이비 제목 — MapTransferProgressForm·BackupPickForm과 동일)
            Controls.Add(new Label
            {
                Text = "본사가 보관 중인 마지막 지도를 넣어 드립니다",
                Font = new Font("맑은 고딕", 14, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
                Location = new Point(Px(30), Px(24)), AutoSize = true, BackColor = Color.White,
            });
            // MaximumSize with height 0 lets a long model name wrap within 640 units instead of
            // running past the band width.
            Controls.Add(new Label
            {
                Text = modelName, Font = new Font("맑은 고딕", 10), ForeColor = SubInk,
                Location = new Point(Px(30), Px(54)), AutoSize = true, BackColor = Color.White,
                MaximumSize = new Size(Px(640), 0),
            });

            // 안내판(연노랑) — 처음 하는 작업의 전제 조건을 먼저 박는다(NoticeBand 톤과 통일)
            var band = new Panel
            {
                Location = new Point(Px(30), Px(88)), Size = new Size(Px(640), Px(66)),
                BackColor = Color.FromArgb(240, 246, 252),
            };
            // The band repaints its own rounded outline filled with its BackColor, then draws the
            // arrow icon at x 18–48, to the left of where the labels start at x 60.
            band.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = UiStyle.RoundedRect(new Rectangle(0, 0, band.Width - 1, band.Height - 1), Px(10));
                using var fill = new SolidBrush(Color.FromArgb(240, 246, 252));
                e.Graphics.FillPath(fill, path);
                using var pen = new Pen(Color.FromArgb(210, 224, 240));
                e.Graphics.DrawPath(pen, path);
                DrawDownArrow(e.Graphics, new Rectangle(Px(18), Px(18), Px(30), Px(30)), UiStyle.Accent);
            };
            band.Controls.Add(new Label
            {
                Text = "제조사가 지도 업그레이드를 끝낸 모델입니다.",
                Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
                AutoSize = true, BackColor = Color.Transparent, Location = new Point(Px(60), Px(12)),
            });
            // Subtitle sits 26 units below the bold heading inside the 66-unit-tall band.
            band.Controls.Add(new Label
            {
                Text = "제조사 업데이터로는 아무것도 받을 수 없어, 본사가 미리 받아 둔 것을 넣습니다.",
                Font = new Font("맑은 고딕", 9), ForeColor = SubInk, AutoSize = true,
                BackColor = Color.Transparent, Location = new Point(Px(60), Px(38)),
            });
            Controls.Add(band);

            // 무엇이 들어가는지 — 본문 제목 + 카드 2장(기존 MakeCard와 동일)
            Controls.Add(new Label
            {
                Text = "무엇이 들어가나요?", Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
                ForeColor = Ink, AutoSize = true, BackColor = Color.White,
                Location = new Point(Px(30), Px(170)),
            });
            // The first card starts at x 30 and the second at 358, which is 30 + 312 card width +
            // 16 gap, so the pair ends at 670 and lines up with both bands.
            MakeCard(new Point(Px(30), Px(202)), Green, IconKind.Map,
                mapDate.Length > 0 ? mapDate : "마지막 지도", (note.Length > 0 ? note + "\n" : "") +
                "이 판이 마지막이며 더 나오지 않습니다.");
            MakeCard(new Point(Px(358), Px(202)), UiStyle.Accent, IconKind.Chip,
                "지도 → 실행파일 순서로", (driveText.Length > 0 ? driveText + "\n" : "") +
                "지도가 GB 단위라 몇 분 걸립니다.\n넣는 동안 메모리를 뽑지 마세요.");

            // 경고(노랑)
            var warn = new Panel
            {
                Location = new Point(Px(30), Px(352)), Size = new Size(Px(640), Px(62)),
                BackColor = Color.FromArgb(255, 248, 236),
            };
            // Same drawing pattern as the info band, with amber colours and the warning triangle
            // at x 18–46, clear of the labels at x 58.
            warn.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = UiStyle.RoundedRect(new Rectangle(0, 0, warn.Width - 1, warn.Height - 1), Px(10));
                using var fill = new SolidBrush(Color.FromArgb(255, 248, 236));
                e.Graphics.FillPath(fill, path);
                using var pen = new Pen(Color.FromArgb(240, 214, 160));
                e.Graphics.DrawPath(pen, path);
                DrawWarn(e.Graphics, new Rectangle(Px(18), Px(16), Px(28), Px(28)), Color.FromArgb(191, 120, 20));
            };
            warn.Controls.Add(new Label
            {
                Text = "종료된 모델이라 기기에서 안 될 수도 있습니다.",
                Font = new Font("맑은 고딕", 10, FontStyle.Bold), ForeColor = Color.FromArgb(146, 88, 12),
                AutoSize = true, BackColor = Color.Transparent, Location = new Point(Px(58), Px(10)),
            });
            warn.Controls.Add(new Label
            {
                Text = "안 되면 앱의 [1:1 문의] 로 알려 주세요. 다른 지도를 찾아 드리겠습니다.",
                Font = new Font("맑은 고딕", 9), ForeColor = SubInk, AutoSize = true,
                BackColor = Color.Transparent, Location = new Point(Px(58), Px(34)),
            });
            Controls.Add(warn);

            // 본문 아래 안내(MapTransferProgressForm의 kept-note와 같은 자리·톤: 본문 하단 중앙)
            Controls.Add(new Label
            {
                Text = "이미 받아 둔 지도가 있으면 다시 받지 않습니다.",
                Font = new Font("맑은 고딕", 9), ForeColor = SubInk, AutoSize = true,
                BackColor = Color.White, Location = new Point(Px(30), Px(428)),
            });

            // 버튼(공용) — 큰 버튼은 둥근 계열로 통일. 취소=회색, 확인=강조색
            var cancel = UiStyle.MakeCardButton("취소", new Point(Px(378), Px(452)),
                new Size(Px(130), Px(48)), Color.FromArgb(150, 158, 170));
            cancel.Font = new Font("맑은 고딕", 11, FontStyle.Bold);
            // Sets Accepted to false explicitly before closing, matching what Escape and the
            // title-bar close leave behind.
            cancel.Click += (s, e) => { Accepted = false; Close(); };
            Controls.Add(cancel);
            var ok = UiStyle.MakeCardButton("메모리에 넣기", new Point(Px(520), Px(452)),
                new Size(Px(150), Px(48)), UiStyle.Accent);
            ok.Font = new Font("맑은 고딕", 11, FontStyle.Bold);
            ok.Click += (s, e) => { Accepted = true; Close(); };
            Controls.Add(ok);
            // AcceptButton makes Enter act like the confirm button, setting Accepted to true.
            AcceptButton = ok;
        }

        /// <summary>
        /// Adds a 312×140 card directly to the form at the given point; the caller spaces the cards
        /// out, since this method does not.
        /// </summary>
        private void MakeCard(Point at, Color accent, IconKind kind, string title, string body)
        {
            var card = new Panel { Location = at, Size = new Size(Px(312), Px(140)), BackColor = Color.White };
            card.Paint += (s, e) =>
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), Px(12));
                using var fill = new SolidBrush(Color.FromArgb(252, 253, 255));
                g.FillPath(fill, path);
                using var pen = new Pen(Color.FromArgb(224, 231, 240));
                g.DrawPath(pen, path);
                // The accent bar is the accent colour at alpha 60, inset 16 units from the top and
                // bottom (card.Height - Px(32)).
                using var bar = new SolidBrush(Color.FromArgb(60, accent));
                g.FillRectangle(bar, Px(14), Px(16), Px(4), card.Height - Px(32));
                var icon = new Rectangle(Px(28), Px(18), Px(28), Px(28));
                var ic = accent;
                // Any kind other than Map gets the chip icon.
                if (kind == IconKind.Map) DrawMap(g, icon, ic); else DrawChip(g, icon, ic);
            };
            card.Controls.Add(new Label
            {
                Text = title, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = Ink,
                AutoSize = true, BackColor = Color.Transparent, Location = new Point(Px(66), Px(22)),
            });
            // MaximumSize width 276 wraps the body so it ends at x 28 + 276 = 304, inside the
            // 312-wide card.
            card.Controls.Add(new Label
            {
                // 카드 본문은 받기 폼 카드 아랫글과 같은 9pt·SubInk 톤
                Text = body, Font = new Font("맑은 고딕", 9), ForeColor = SubInk, AutoSize = true,
                BackColor = Color.Transparent, MaximumSize = new Size(Px(276), 0),
                Location = new Point(Px(28), Px(58)),
            });
            Controls.Add(card);
        }

        /// <summary>
        /// Draws a folded-map outline whose top and bottom edges zigzag by a fifth of the height,
        /// with fold lines at one and two thirds of the width. For a 28-unit box, third = 9, the
        /// zigzag depth is 5, and the pen is max(2, 28/12 ≈ 2.33) wide.
        /// </summary>
        private static void DrawMap(Graphics g, Rectangle r, Color c)
        {
            using var pen = new Pen(c, Math.Max(2f, r.Width / 12f));
            int third = r.Width / 3;
            using var path = new GraphicsPath();
            path.AddLines(new[] { new Point(r.X, r.Y + r.Height / 5), new Point(r.X + third, r.Y),
                new Point(r.X + third * 2, r.Y + r.Height / 5), new Point(r.Right, r.Y),
                new Point(r.Right, r.Bottom - r.Height / 5), new Point(r.X + third * 2, r.Bottom),
                new Point(r.X + third, r.Bottom - r.Height / 5), new Point(r.X, r.Bottom) });
            path.CloseFigure();
            using var fill = new SolidBrush(Color.FromArgb(30, c));
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
            g.DrawLine(pen, r.X + third, r.Y, r.X + third, r.Bottom - r.Height / 5);
            g.DrawLine(pen, r.X + third * 2, r.Y + r.Height / 5, r.X + third * 2, r.Bottom);
        }

        /// <summary>
        /// Draws a card outline with its top-left corner cut off at a third of the width (9 for
        /// 28), plus two thinner contact lines at H/3 and H/6 above the bottom.
        /// </summary>
        private static void DrawChip(Graphics g, Rectangle r, Color c)
        {
            int third = r.Width / 3;
            using var path = new GraphicsPath();
            path.AddLines(new[] { new Point(r.X, r.Y + third), new Point(r.X + third, r.Y),
                new Point(r.Right, r.Y), new Point(r.Right, r.Bottom), new Point(r.X, r.Bottom) });
            path.CloseFigure();
            using var pen = new Pen(c, Math.Max(2f, r.Width / 12f));
            g.DrawPath(pen, path);
            using var wire = new Pen(c, Math.Max(1.5f, r.Width / 16f));
            g.DrawLine(wire, r.X + r.Width / 3, r.Bottom - r.Height / 3, r.Right - r.Width / 5, r.Bottom - r.Height / 3);
            g.DrawLine(wire, r.X + r.Width / 3, r.Bottom - r.Height / 6, r.Right - r.Width / 5, r.Bottom - r.Height / 6);
        }

        /// <summary>
        /// Draws a filled triangle with an exclamation mark. The stroke runs from a third of the
        /// way down to a third of the way up from the bottom, and the dot is W/7 wide (4 for 28),
        /// centred on cx and starting a quarter of the height above the bottom.
        /// </summary>
        private static void DrawWarn(Graphics g, Rectangle r, Color c)
        {
            using var path = new GraphicsPath();
            path.AddLines(new[] { new Point(r.X + r.Width / 2, r.Y), new Point(r.Right, r.Bottom),
                new Point(r.X, r.Bottom) });
            path.CloseFigure();
            using var fill = new SolidBrush(Color.FromArgb(34, c));
            g.FillPath(fill, path);
            using var pen = new Pen(c, Math.Max(2f, r.Width / 12f)) { LineJoin = LineJoin.Round };
            g.DrawPath(pen, path);
            using var mark = new Pen(c, Math.Max(2f, r.Width / 9f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            int cx = r.X + r.Width / 2;
            g.DrawLine(mark, cx, r.Y + r.Height / 3, cx, r.Bottom - r.Height / 3);
            g.FillEllipse(new SolidBrush(c), cx - r.Width / 14, r.Bottom - r.Height / 4, r.Width / 7, r.Width / 7);
        }

        /// <summary>
        /// Draws a download-style arrow: a shaft from H/8 below the top to H/3 above the bottom, a
        /// chevron whose tip meets the shaft end, and a base line at H/10 above the bottom, inset
        /// W/5 on each side. For a 30-unit box that gives a shaft from Y+3 to Bottom-10, chevron
        /// arms ±7, and a base from X+6 to Right-6.
        /// </summary>
        private static void DrawDownArrow(Graphics g, Rectangle r, Color c)
        {
            using var pen = new Pen(c, Math.Max(2.4f, r.Width / 10f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            int cx = r.X + r.Width / 2;
            g.DrawLine(pen, cx, r.Y + r.Height / 8, cx, r.Bottom - r.Height / 3);
            g.DrawLines(pen, new[] { new Point(cx - r.Width / 4, r.Bottom - r.Height / 2),
                new Point(cx, r.Bottom - r.Height / 3), new Point(cx + r.Width / 4, r.Bottom - r.Height / 2) });
            g.DrawLine(pen, r.X + r.Width / 5, r.Bottom - r.Height / 10, r.Right - r.Width / 5, r.Bottom - r.Height / 10);
        }

        /// <summary>
        /// Only two icon kinds exist, and MakeCard draws the chip for anything that is not Map.
        /// </summary>
        private enum IconKind { Map, Chip }
    }
}
