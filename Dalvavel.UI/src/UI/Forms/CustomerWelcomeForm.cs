/*
 * Shows a welcome dialog the first time customer management is opened, laid out top to bottom at
 * fixed, DPI-scaled positions. A running y cursor places a heading, a subtitle, four icon rows and
 * a row of three buttons. A double-buffered panel at the top is repainted by a 40 ms timer that
 * advances the phase _t, and PaintArt turns that phase into a sine offset that bobs three cards.
 * The button pressed comes back to the caller as DialogResult: OK to register a first customer,
 * Yes for the spreadsheet import, and unset for later or Escape. The timer starts on Shown and is
 * stopped and disposed on FormClosed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms
{
    /// <summary>
    /// 고객관리 첫 진입 시 — 사장님께 바로 떠올리게 하는 환영 화면.
    /// 설명보다 그림(손님 카드가 위아래로 떠 있는 애니메이션)이 먼저 보인다.
    /// </summary>
    internal sealed class CustomerWelcomeForm : Form
    {
        /// <summary>
        /// Accent colour shared by the icon glyphs, the first button and the bottom glow strip of
        /// the art panel.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(32, 150, 140);
        private static readonly Color Ink = Color.FromArgb(22, 32, 52);
        private static readonly Color Sub = Color.FromArgb(110, 122, 140);
        private readonly Panel _art = new Panel();
        /// <summary>
        /// Animation clock: each 40 ms tick adds 0.01 to _t, so one full bob cycle takes 100 ticks,
        /// about 4 seconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 40 };
        /// <summary>
        /// Animation phase, kept in [0, 1) by the modulo in the Tick handler and read by PaintArt.
        /// </summary>
        private float _t;
        /// <summary>
        /// Scales a length designed at 96 DPI to the current DPI, truncating; at 144 DPI, S(520)
        /// gives 780.
        /// </summary>
        private int S(int v) => (int)(v * this.CurrentDpi / 96f);

        public CustomerWelcomeForm(string shopName)
        {
            // The dialog size is given in scaled units so the hard-coded layout below fits at any
            // DPI.
            UiStyle.ApplyCardDialogStyle(this, new Size(S(520), S(468)));
            // KeyPreview lets the form see Escape before the focused button does, so Escape closes
            // the dialog from anywhere.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // ── 그림 영역 (애니메이션) ──
            _art.SetBounds(S(4), S(4), S(512), S(150));
            // DoubleBuffered is protected on Control, so it is set through reflection; without it
            // the 40 ms repaints would flicker. The ?. skips the call if the property is not
            // found.
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic)?.SetValue(_art, true);
            _art.Paint += (s, e) => PaintArt(e.Graphics);
            Controls.Add(_art);

            // The content column starts 32 in and is 456 wide, which leaves 32 on the right of the
            // 520-wide dialog.
            int x = S(32), w = S(456);
            int y = S(170);

            // An empty shopName drops the greeting prefix; shopName must not be null because
            // .Length is read directly.
            string head = (shopName.Length > 0 ? shopName + " 사장님, " : "") + "손님 관리 해 보셨나요?";
            // 제목이 한 줄에 들어가도록 폭에 맞게 글자 크기를 잡는다(…로 잘리지 않게)
            float hf = 14f;
            // Shrinks the heading font from 14pt in 0.5pt steps until the measured width fits w.
            // At most 8 sizes are measured (14 down to 10.5); if none fits, the loop ends at 10pt
            // without measuring it.
            while (hf > 10f)
            {
                using var fh = new Font("맑은 고딕", hf, FontStyle.Bold);
                if (TextRenderer.MeasureText(head, fh).Width <= w) break;
                hf -= 0.5f;
            }
            Controls.Add(new Label
            {
                Text = head,
                Font = new Font("맑은 고딕", hf, FontStyle.Bold),
                ForeColor = Ink,
                Location = new Point(x, y),
                Size = new Size(w, S(30)),
                UseMnemonic = false,
                AutoEllipsis = false,
            });
            // Moves y past the 30-high heading plus a 6 gap.
            y += S(36);
            Controls.Add(new Label
            {
                Text = "한 번 적어 두면 다시 오셨을 때 바로 찾아 드립니다.",
                Font = new Font("맑은 고딕", 9.5f),
                ForeColor = Sub,
                Location = new Point(x, y),
                Size = new Size(w, S(22)),
            });
            // Moves y past the 22-high subtitle plus a 10 gap.
            y += S(32);

            // 핵심 약속 4줄 — 아이콘 동그라미 + 한 줄 설명
            (string icon, string text)[] items =
            {
                ("👤", "이름·전화·차종·내비 기종만 적으면 됩니다"),
                ("🔎", "전화번호로 찾고, 해 드린 일이 다 보입니다"),
                ("📞", "업데이트 철 손님은 '다시 오실 손님'에 모아 줍니다"),
                ("📊", "엑셀 손님 장부도 한꺼번에 넣을 수 있습니다"),
            };
            // Each row is its own panel that paints its bubble and text; the lambda captures that
            // iteration's icon and text.
            foreach (var (icon, text) in items)
            {
                var row = new Panel { Location = new Point(x, y), Size = new Size(w, S(28)), BackColor = Color.White };
                row.Paint += (s, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // A 24-wide bubble at y 2 sits centred vertically in the 28-high row.
                    var bub = new Rectangle(0, S(2), S(24), S(24));
                    using (var lb = new SolidBrush(Color.FromArgb(224, 244, 241))) g.FillEllipse(lb, bub);
                    using (var fe = new Font("Segoe UI Emoji", 9f))
                        TextRenderer.DrawText(g, icon, fe, bub, Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                            | TextFormatFlags.LeftAndRightPadding);
                    using (var ft = new Font("맑은 고딕", 10f))
                        TextRenderer.DrawText(g, text, ft, new Point(S(34), S(5)), Ink);
                };
                Controls.Add(row);
                // Rows are 28 high and spaced 32 apart, which leaves a 4 gap between them.
                y += S(32);
            }

            y += S(12);
            // Button widths 160, 176 and 104 with two 8 gaps add up to 456, exactly the column
            // width w.
            var bStart = UiStyle.MakeCardButton("＋ 첫 손님 등록", new Point(x, y), new Size(S(160), S(46)), Accent);
            bStart.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
            // OK tells the caller to open first-customer registration.
            bStart.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            var bExcel = UiStyle.MakeSoftButton("📊 엑셀로 한꺼번에", new Point(x + S(168), y), new Size(S(176), S(46)));
            bExcel.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            // Yes tells the caller to start the spreadsheet import instead.
            bExcel.Click += (s, e) => { DialogResult = DialogResult.Yes; Close(); };
            var bLater = UiStyle.MakeSoftButton("나중에", new Point(x + S(352), y), new Size(S(104), S(46)));
            // Closes without setting DialogResult, so a ShowDialog caller sees Cancel, the same as
            // Escape.
            bLater.Click += (s, e) => Close();
            Controls.Add(bStart);
            Controls.Add(bExcel);
            Controls.Add(bLater);
            // Enter triggers first-customer registration.
            AcceptButton = bStart;

            // 애니메이션 (화면이 뜨면 시작, 닫히면 멈춤)
            _tick.Tick += (s, e) =>
            {
                // The modulo stops _t from growing without bound; the sine in PaintArt repeats
                // every 1.0 anyway.
                _t = (_t + 0.010f) % 1f;
                _art.Invalidate();
            };
            // Starting on Shown means no repaint ticks run before the form is visible.
            Shown += (s, e) => _tick.Start();
            FormClosed += (s, e) => { _tick.Stop(); _tick.Dispose(); };
        }

        /// <summary>
        /// 이미지 없이 그 자리에서 그린다.
        /// 제목 아래 손님 카드 세 장이 차례로 위아래로 떠오르며, 같은 동작을 반복한다.
        /// </summary>
        private void PaintArt(Graphics g)
        {
            // The Graphics comes from the art panel's Paint event, so all coordinates are relative
            // to that panel.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = _art.ClientRectangle;

            // 상단이 둥근 밤하늘 배경
            using (var bgPath = MarketArt.TopRounded(new Rectangle(0, 0, r.Width, r.Height), S(14)))
            using (var bg = new LinearGradientBrush(r, Color.FromArgb(14, 30, 58), Color.FromArgb(24, 86, 104), 20f))
                g.FillPath(bg, bgPath);
            // A 4-high strip along the bottom edge that fades horizontally from a transparent
            // accent to a solid accent.
            using (var gi = new LinearGradientBrush(new Rectangle(0, r.Bottom - S(4), r.Width, S(4)),
                Color.FromArgb(0, Accent), Accent, 0f))
                g.FillRectangle(gi, 0, r.Bottom - S(4), r.Width, S(4));

            using (var ft = new Font("맑은 고딕", 16f, FontStyle.Bold))
            using (var fs = new Font("맑은 고딕", 9f))
            {
                TextRenderer.DrawText(g, "👤 고객관리", ft, new Rectangle(0, S(14), r.Width, S(30)),
                    Color.White, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, "다시 오시는 손님을 놓치지 않게", fs, new Rectangle(0, S(42), r.Width, S(18)),
                    Color.FromArgb(200, 228, 232), TextFormatFlags.HorizontalCenter);

                // 번갈아 떠오르는 손님 카드들
                string[] names = { "쏘렌토", "그랜저", "K5" };
                // At 96 DPI, totalW = 3×116 + 2×16 = 380, so sx = (512 − 380) / 2 = 66, which
                // centres the three cards.
                int cardW = S(116), gap = S(16);
                int totalW = names.Length * cardW + (names.Length - 1) * gap;
                int sx = (r.Width - totalW) / 2;
                using (var fn = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
                using (var fu = new Font("맑은 고딕", 7.5f))
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        // Each card's phase is 0.22 cycles behind the previous one, so the cards
                        // peak in turn, with an amplitude of ±4. At _t = 0, card 0 sits at 0 and
                        // card 1 sits about 3.9 lower on screen.
                        float bob = (float)Math.Sin((_t + i * 0.22f) * Math.PI * 2) * S(4);
                        // The base top is 70 and the card is 52 high, so with the bob the card
                        // spans roughly 66 to 126.
                        var rr = new Rectangle(sx + i * (cardW + gap), (int)(S(70) + bob), cardW, S(52));
                        using (var sh = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                            g.FillEllipse(sh, rr.X + S(10), S(128), cardW - S(20), S(7));
                        using var path = MarketArt.RR(rr, S(10));
                        using (var fill = new SolidBrush(Color.FromArgb(250, 255, 255, 255))) g.FillPath(fill, path);
                        var bub = new Rectangle(rr.X + S(8), rr.Y + S(10), S(30), S(30));
                        using (var lb = new SolidBrush(Color.FromArgb(224, 244, 241))) g.FillEllipse(lb, bub);
                        using (var fe = new Font("Segoe UI Emoji", 10f))
                            TextRenderer.DrawText(g, "👤", fe, bub, Accent,
                                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        // 'A' + i labels the cards A, B and C.
                        TextRenderer.DrawText(g, "손님 " + (char)('A' + i), fn, new Point(rr.X + S(44), rr.Y + S(9)), Ink);
                        TextRenderer.DrawText(g, names[i] + " · 지도", fu, new Point(rr.X + S(44), rr.Y + S(28)), Sub);
                    }
                }
            }
        }
    }
}
