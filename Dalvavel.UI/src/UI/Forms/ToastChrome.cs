using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 오른쪽 아래에 뜨는 알림창(토스트)의 공용 머리 — 색 띠에 제목·부제, 닫기 ✕, 띠 아래 남은 시간 막대.
/// 창틀을 없애고 둥글게 깎는다. 돌려준 y 아래부터 내용.
/// </summary>
public static class ToastChrome
{
    /// <summary>머리 띠 색.</summary>
    public enum Tone { Blue }

    // 띠 그라데이션(왼쪽 → 오른쪽).
    private static (Color A, Color B) Colors(Tone tone) => (Color.FromArgb(21, 101, 192), Color.FromArgb(0, 150, 220));

    /// <summary>
    /// form 에 토스트 머리를 단다. remaining 은 남은 시간의 비율(1 → 0)로, 띠 아래 막대 길이가 된다.
    /// </summary>
    public static int Apply(Form form, string title, string subtitle, Tone tone, Func<float>? remaining = null)
    {
        int S(int v) => (int)(v * UiStyle.DpiOf(form) / 96f);
        form.FormBorderStyle = FormBorderStyle.None;
        form.Text = title;
        var (a, b) = Colors(tone);
        int barH = S(4);

        var band = new Panel { Dock = DockStyle.Top, Height = S(62) + barH };
        UiStyle.SetDoubleBuffered(band, true);
        band.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var top = new Rectangle(0, 0, band.Width, band.Height - barH);
            if (top.Width <= 0 || top.Height <= 0) return;
            using (var br = new LinearGradientBrush(top, a, b, 0f)) g.FillRectangle(br, top);
            using (var ft = new Font("맑은 고딕", 12f, FontStyle.Bold))
                TextRenderer.DrawText(g, title, ft, new Rectangle(S(20), S(9), band.Width - S(70), ft.Height + S(2)), Color.White,
                    TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            using (var fs = new Font("맑은 고딕", 9f))
                TextRenderer.DrawText(g, subtitle, fs, new Rectangle(S(20), S(36), band.Width - S(70), fs.Height + S(2)), Color.FromArgb(220, 235, 252),
                    TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // 남은 시간 막대 — 옅은 바탕 위에 남은 만큼.
            var track = new Rectangle(0, band.Height - barH, band.Width, barH);
            using (var tb = new SolidBrush(Color.FromArgb(226, 233, 242))) g.FillRectangle(tb, track);
            float left = 1f;
            try { if (remaining != null) left = Math.Max(0f, Math.Min(1f, remaining())); } catch (Exception) { }
            using (var fb = new SolidBrush(b)) g.FillRectangle(fb, 0, track.Y, band.Width * left, barH);
        };
        form.Controls.Add(band);

        var close = UiStyle.MakeCircleCloseButton(form);
        close.Location = new Point(band.Width - close.Width - S(14), (band.Height - barH - close.Height) / 2);
        close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        band.Controls.Add(close);
        band.Resize += (_, _) => close.Left = band.Width - close.Width - S(14);
        UiStyle.EnableDragMove(form, band);

        // 막대를 조금씩 줄여 그린다.
        if (remaining != null)
        {
            var tick = new System.Windows.Forms.Timer { Interval = 500 };
            tick.Tick += (_, _) => { if (!band.IsDisposed) band.Invalidate(new Rectangle(0, band.Height - barH, band.Width, barH)); };
            form.Shown += (_, _) => tick.Start();
            form.FormClosed += (_, _) => { tick.Stop(); tick.Dispose(); };
        }

        // 둥근 모서리와 가는 테두리.
        void Shape()
        {
            using var p = UiStyle.RoundedRect(new Rectangle(0, 0, form.Width, form.Height), S(14));
            form.Region = new Region(p);
        }
        form.Resize += (_, _) => { Shape(); form.Invalidate(); };
        form.HandleCreated += (_, _) => Shape();
        form.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var p = UiStyle.RoundedRect(new Rectangle(0, 0, form.Width - 1, form.Height - 1), S(14));
            using var pen = new Pen(Color.FromArgb(205, 214, 228), 1.5f);
            e.Graphics.DrawPath(pen, p);
        };
        return band.Height;
    }
}
