/*
 * Builds a fixed-size welcome dialog for a marketplace: an animated header panel, a greeting
 * shrunk to fit one line, three perk rows and two buttons. A form timer advances the shared phase
 * _t and repaints the header, where PaintArt draws tiles that bob on a sine wave. The timer starts
 * only once the form is shown and is stopped and disposed on close. The primary button returns
 * DialogResult.Yes, while Escape or the other button close with the default result.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

/// <summary>중고장터 환영창. 움직이는 일러스트 헤더, 인사말, 혜택 안내와 등록/둘러보기 버튼.</summary>
internal sealed class MarketWelcomeForm : Form
{
    /// <summary>
    /// Scales a 96-DPI design value to the current DPI, truncating; at 144 DPI, S(460) gives 690.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>웰컴 일러스트 - 카테고리 타일이 은은하게 떠 있는 헤더.</summary>
    private readonly Panel _art = new();
    /// <summary>
    /// At 40 ms per tick with _t rising 0.01 per tick, one full bob cycle takes about 100 ticks,
    /// roughly 4 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 40 };
    /// <summary>
    /// Animation phase in [0, 1), written by the timer and read by PaintArt.
    /// </summary>
    private float _t;

    public MarketWelcomeForm(string shopName)
    {
        UiStyle.ApplyCardDialogStyle(this, new Size(S(460), S(430)));
        KeyPreview = true;
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        int panelW = S(452);
        _art.SetBounds(S(4), S(4), panelW, S(150));
        // DoubleBuffered is protected on Control, so it is set by reflection to keep the
        // constantly invalidated header from flickering.
        typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(_art, true);
        _art.Paint += (s, e) => PaintArt(e.Graphics);
        Controls.Add(_art);

        int x = S(32), innerW = S(396);
        int y = S(170);

        // An empty shop name drops the name prefix from the greeting.
        string greet = (shopName.Length > 0 ? shopName + " 사장님, " : "") + "남는 물건 있으세요?";
        // 폭에 맞춰 한 줄로(잘림/넘침 방지)
        float gsize = 14f;
        // Steps down 0.5 point at a time from 14 until the greeting fits innerW; the loop ends at
        // 10 points without measuring, so a very long name may still overflow.
        while (gsize > 10f)
        {
            using var gf = new Font("맑은 고딕", gsize, FontStyle.Bold);
            if (TextRenderer.MeasureText(greet, gf).Width <= innerW) break;
            gsize -= 0.5f;
        }
        // UseMnemonic is off so an ampersand in the shop name is shown as written rather than as
        // an access key.
        Controls.Add(new Label { Text = greet, Font = new Font("맑은 고딕", gsize, FontStyle.Bold), ForeColor = MarketArt.Ink,
            Location = new Point(x, y), Size = new Size(innerW, S(30)), UseMnemonic = false });
        y += S(36);

        Controls.Add(new Label { Text = "쓰지 않는 기계·부품·용품을 전국 매장에 내놓아 보세요.",
            Font = new Font("맑은 고딕", 9.5f), ForeColor = MarketArt.Sub, Location = new Point(x, y), Size = new Size(innerW, S(22)) });
        y += S(32);

        // 3가지 혜택 뱃지
        (string icon, string text)[] perks =
        {
            ("📷", "사진 한 장, 가격 한 줄이면 1분 만에 올라갑니다"),
            ("🏪", "매장 이름·지역·연락처는 저절로 채워집니다"),
            ("☎", "사는 매장이 직접 전화합니다 - 수수료 없음"),
        };
        foreach (var (icon, text) in perks)
        {
            var row = new Panel { Location = new Point(x, y), Size = new Size(innerW, S(28)), BackColor = Color.White };
            // Each row paints its own badge and text from the icon and text of its loop pass.
            row.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var badge = new Rectangle(0, S(2), S(24), S(24));
                using (var br = new SolidBrush(MarketArt.Lighten(MarketArt.Gold, 0.82f))) g.FillEllipse(br, badge);
                using (var f2 = new Font("Segoe UI Emoji", 9f))
                    TextRenderer.DrawText(g, icon, f2, badge, MarketArt.Gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                using var tf = new Font("맑은 고딕", 10f);
                TextRenderer.DrawText(g, text, tf, new Point(S(34), S(5)), MarketArt.Ink);
            };
            Controls.Add(row);
            y += S(32);
        }
        y += S(12);

        var yes = UiStyle.MakeCardButton("＋  지금 올려 보기", new Point(x, y), new Size(S(240), S(46)), MarketArt.Gold);
        yes.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
        yes.Click += (s, e) => { DialogResult = DialogResult.Yes; Close(); };
        var no = UiStyle.MakeSoftButton("둘러볼게요", new Point(x + S(252), y), new Size(S(144), S(46)));
        no.Click += (s, e) => Close();
        Controls.Add(yes); Controls.Add(no);
        AcceptButton = yes;

        // The modulo wraps _t back to 0; since each sine cycle spans exactly 1.0 of _t, the bob
        // has no visible jump.
        _tick.Tick += (s, e) => { _t = (_t + 0.01f) % 1f; _art.Invalidate(); };
        Shown += (s, e) => _tick.Start();
        FormClosed += (s, e) => { _tick.Stop(); _tick.Dispose(); };
    }

    /// <summary>일러스트: 그라데이션 헤더 위로 카테고리 타일이 떠다니고, 상단에 타이틀이 놓인다.</summary>
    private void PaintArt(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = _art.ClientRectangle;
        using (var gp = MarketArt.TopRounded(new Rectangle(0, 0, r.Width, r.Height), S(14)))
        using (var b = new LinearGradientBrush(r, Color.FromArgb(14, 30, 58), Color.FromArgb(36, 72, 124), 20f))
            g.FillPath(b, gp);
        // Gold accent strip along the header bottom, fading in from transparent on the left.
        using (var sb = new LinearGradientBrush(new Rectangle(0, r.Bottom - S(4), r.Width, S(4)), Color.FromArgb(0, MarketArt.Gold), MarketArt.Gold, 0f))
            g.FillRectangle(sb, 0, r.Bottom - S(4), r.Width, S(4));

        string[] cats = { "네비게이션", "블랙박스", "자동차용품", "매장사고팔기", "기타" };
        int tw = S(62), gap = S(14);
        // With five tiles at 96 DPI, total = 5*62 + 4*14 = 366, and left = (452 - 366) / 2 = 43
        // centres the row.
        int total = cats.Length * tw + (cats.Length - 1) * gap;
        int left = (r.Width - total) / 2;
        for (int i = 0; i < cats.Length; i++)
        {
            // Each tile is shifted 0.17 of a cycle from the previous one so they bob out of step,
            // moving up to 5 scaled pixels around y = S(62).
            float bob = (float)Math.Sin((_t + i * 0.17f) * Math.PI * 2) * S(5);
            var b = new Rectangle(left + i * (tw + gap), (int)(S(62) + bob), tw, S(56));
            // The shadow stays at a fixed height while the tile above it moves.
            using (var sh = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) g.FillEllipse(sh, b.X + S(6), S(124), tw - S(12), S(8));
            using var path = MarketArt.RR(b, S(12));
            // Clipping to the rounded tile keeps the category art inside it; restoring lets the
            // border and later tiles draw unclipped.
            var prev = g.Save();
            g.SetClip(path);
            MarketArt.DrawCategoryArt(g, b, cats[i], _t, i);
            g.Restore(prev);
            using var pen = new Pen(Color.FromArgb(90, 255, 255, 255), 1f);
            g.DrawPath(pen, path);
        }
        // 타이틀
        using var f1 = new Font("맑은 고딕", 16f, FontStyle.Bold);
        using var f2 = new Font("맑은 고딕", 9f);
        // Titles are drawn last so they sit above the tiles.
        TextRenderer.DrawText(g, "🛍 중고장터", f1, new Rectangle(0, S(14), r.Width, S(30)), Color.White, TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, "매장끼리 믿고 사고파는 곳", f2, new Rectangle(0, S(42), r.Width, S(18)), Color.FromArgb(200, 214, 236), TextFormatFlags.HorizontalCenter);
    }
}
