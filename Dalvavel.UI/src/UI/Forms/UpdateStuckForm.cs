/*
 * Builds a dialog that tells the user the program cannot move itself to the required version, and
 * records whether they chose to fetch the installer. The constructor lays out, from top to bottom,
 * a title, a band comparing the current and required versions, two explanation cards built by
 * MakeCard, and an install button. Every position and size goes through Cnz or MyCnz, so the
 * layout is given in 96-DPI units and scaled to the form's DPI. The band and the cards draw their
 * rounded outlines and icons in Paint handlers that call DrawWarn and DrawDownArrow. WantsDownload
 * stays false unless the install button is clicked.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 프로그램이 스스로 최신판으로 올라가지 못하고 있을 때 다시 설치하도록 안내하는 창.
/// 지금 버전과 필요한 버전을 나란히 보여 주고, 설치 파일 받기를 고르면 WantsDownload 가 켜진다.
/// </summary>
public sealed class UpdateStuckForm : Form
{
    private static readonly Color Ink = Color.FromArgb(50, 55, 65);
    private static readonly Color SubInk = Color.FromArgb(120, 128, 140);
    private static readonly Color Rust = Color.FromArgb(216, 67, 21);

    /// <summary>
    /// Becomes true only in the install button's Click handler, just before the form closes.
    /// Closing the form any other way leaves it at its default of false.
    /// </summary>
    public bool WantsDownload { get; private set; }

    /// <summary>
    /// The mine and required strings are shown after a "v" prefix without being checked. The days
    /// value only affects the title text.
    /// </summary>
    public UpdateStuckForm(string mine, string required, int days)
    {
        // The size is given in 96-DPI units. At 144 DPI, Cnz(680) becomes 1020 and Cnz(474)
        // becomes 711.
        UiStyle.ApplyCardDialogStyle(this, new Size(Cnz(680), Cnz(474)));

        Controls.Add(new Label
        {
            Text = days >= 2
                ? $"{days}일째 최신판으로 올라가지 못하고 있습니다"
                : "최신판으로 올라가지 못하고 있습니다",
            Font = new Font("맑은 고딕", 14f, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy,
            Location = new Point(Cnz(30), Cnz(24)),
            AutoSize = true,
            BackColor = Color.White,
        });
        Controls.Add(new Label
        {
            Text = "프로그램이 스스로 받으려고 계속 시도했지만 되지 않았습니다. 다시 설치해 주셔야 합니다.",
            Font = new Font("맑은 고딕", 10f),
            ForeColor = SubInk,
            Location = new Point(Cnz(30), Cnz(54)),
            AutoSize = true,
            BackColor = Color.White,
        });

        // ── 지금 버전 ▸ 필요한 버전 (한 줄로 비교) ──
        var band = new Panel
        {
            Location = new Point(Cnz(30), Cnz(90)),
            Size = new Size(Cnz(620), Cnz(84)),
            BackColor = Color.FromArgb(255, 248, 236),
        };
        // Repaints the band background as a rounded rectangle. The path is sized Width-1 and
        // Height-1 so the one-pixel edge stays inside the panel's client area.
        band.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = UiStyle.RoundedRect(new Rectangle(0, 0, band.Width - 1, band.Height - 1), Cnz(10));
            using var fill = new SolidBrush(Color.FromArgb(255, 248, 236));
            e.Graphics.FillPath(fill, path);
            using var edge = new Pen(Color.FromArgb(240, 214, 160));
            e.Graphics.DrawPath(edge, path);

            // The 30×30 icon starts at y 26, so in the 84-high band its centre is at 41, close to
            // the middle.
            DrawWarn(e.Graphics, new Rectangle(Cnz(18), Cnz(26), Cnz(30), Cnz(30)), Color.FromArgb(191, 120, 20));

            // The pen width is floored at 2 so the arrow stays visible when Cnz(3) is small.
            // Cnz(3) is 3 at 96 DPI and, after truncation, still 3 at 120 DPI.
            using var line = new Pen(Color.FromArgb(191, 120, 20), Math.Max(2f, Cnz(3))) { EndCap = LineCap.ArrowAnchor };
            int mid = band.Height / 2;
            // The horizontal arrow runs from x 300 to 348 at the band's vertical middle. It sits
            // between the current-version column at x 62 and the required-version column at x 372.
            e.Graphics.DrawLine(line, Cnz(300), mid, Cnz(348), mid);
        };
        // These labels use a transparent background so the band's painted fill shows through
        // behind the text.
        band.Controls.Add(new Label
        {
            Text = "지금 이 컴퓨터", Font = new Font("맑은 고딕", 9f),
            ForeColor = SubInk, AutoSize = true, BackColor = Color.Transparent,
            Location = new Point(Cnz(62), Cnz(18)),
        });
        band.Controls.Add(new Label
        {
            Text = "v" + mine, Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            ForeColor = Rust, AutoSize = true, BackColor = Color.Transparent,
            Location = new Point(Cnz(62), Cnz(40)),
        });
        band.Controls.Add(new Label
        {
            Text = "최신판", Font = new Font("맑은 고딕", 9f),
            ForeColor = SubInk, AutoSize = true, BackColor = Color.Transparent,
            Location = new Point(Cnz(372), Cnz(18)),
        });
        band.Controls.Add(new Label
        {
            Text = "v" + required, Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            ForeColor = Color.FromArgb(28, 122, 60), AutoSize = true, BackColor = Color.Transparent,
            Location = new Point(Cnz(372), Cnz(40)),
        });
        Controls.Add(band);

        Controls.Add(new Label
        {
            Text = "이대로는 쓰실 수 없습니다", Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            ForeColor = Ink, AutoSize = true, BackColor = Color.White,
            Location = new Point(Cnz(30), Cnz(190)),
        });

        // ── 옛 판은 안 된다 / 다시 깔면 된다 (왼쪽·오른쪽으로 나누어 비교) ──
        MakeCard(new Point(Cnz(30), Cnz(222)), Rust, warn: true,
            "옛 판으로는 로그인이 안 됩니다",
            "새 기기·새 지도를 못 잡고, 고쳐 둔 문제도\n그대로 겪게 되어 접속을 막고 있습니다.");
        // The second card starts at x 348. With a card width of 302, that leaves a 16-unit gap
        // after the first card, which spans x 30 to 332.
        MakeCard(new Point(Cnz(348), Cnz(222)), UiStyle.Accent, warn: false,
            "다시 깔면 바로 해결됩니다",
            "아래 단추를 누르면 설치 파일을 받아 드립니다.\n지금 쓰던 설정은 그대로 남습니다.");

        Controls.Add(new Label
        {
            Text = "설치 중에 \"이 앱이 장치를 변경하도록 허용하시겠습니까\" 가 뜨면 [예] 를 눌러 주세요.",
            Font = new Font("맑은 고딕", 9f),
            ForeColor = SubInk, AutoSize = true, BackColor = Color.White,
            Location = new Point(Cnz(30), Cnz(374)),
        });

        var install = UiStyle.MakeCardButton("지금 설치 파일 받기",
            new Point(Cnz(206), Cnz(404)), new Size(Cnz(268), Cnz(50)), UiStyle.Accent);
        install.Font = new Font("맑은 고딕", 12f, FontStyle.Bold);
        // The flag is set before Close so it is already true when the form has closed.
        install.Click += (_, _) => { WantsDownload = true; Close(); };
        Controls.Add(install);

        // Pressing Enter triggers the same Click handler, which sets WantsDownload and closes the
        // form.
        AcceptButton = install;
    }

    private void MakeCard(Point at, Color accent, bool warn, string title, string body)
    {
        // Uses the same scaling formula as Cnz: the value times CurrentDpi over 96, truncated to
        // an integer.
        int MyCnz(int v) => (int)(v * this.CurrentDpi / 96f);
        var card = new Panel
        {
            Location = at,
            Size = new Size(MyCnz(302), MyCnz(136)),
            BackColor = Color.White,
        };

        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), MyCnz(12));
            using var fill = new SolidBrush(Color.FromArgb(252, 253, 255));
            e.Graphics.FillPath(fill, path);
            using var edge = new Pen(Color.FromArgb(224, 231, 240));
            e.Graphics.DrawPath(edge, path);

            // 왼쪽 색 띠 — 카드가 둘이니 어느 쪽이 어떤 뜻인지 색으로 갈라 준다
            using var bar = new SolidBrush(Color.FromArgb(60, accent));
            // The accent bar is drawn with alpha 60 out of 255. It spans the card's height minus
            // 16 units at the top and 16 at the bottom.
            e.Graphics.FillRectangle(bar, MyCnz(14), MyCnz(16), MyCnz(4), card.Height - MyCnz(32));

            var icon = new Rectangle(MyCnz(28), MyCnz(18), MyCnz(28), MyCnz(28));
            // A warn card gets the triangle icon; any other card gets the download arrow, both
            // drawn in the card's accent colour.
            if (warn) DrawWarn(e.Graphics, icon, accent);
            else DrawDownArrow(e.Graphics, icon, accent);
        };

        card.Controls.Add(new Label
        {
            Text = title, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            ForeColor = Ink, AutoSize = true, BackColor = Color.Transparent,
            Location = new Point(MyCnz(66), MyCnz(22)),
        });
        // A maximum height of 0 means the height is unlimited. With AutoSize on, the body text
        // wraps at a width of 266 units.
        card.Controls.Add(new Label
        {
            Text = body, Font = new Font("맑은 고딕", 9f),
            ForeColor = SubInk, AutoSize = true, BackColor = Color.Transparent,
            MaximumSize = new Size(MyCnz(266), 0),
            Location = new Point(MyCnz(28), MyCnz(58)),
        });
        Controls.Add(card);
    }

    /// <summary>삼각형 + 느낌표 경고 아이콘.</summary>
    private static void DrawWarn(Graphics g, Rectangle r, Color c)
    {
        // Draws a triangle with its tip at the top centre and its base along the bottom edge.
        // Because the positions use integer division, odd sizes round down.
        using var tri = new GraphicsPath();
        tri.AddLines(new[]
        {
            new Point(r.X + r.Width / 2, r.Y),
            new Point(r.Right, r.Bottom),
            new Point(r.X, r.Bottom),
        });
        tri.CloseFigure();
        using var fill = new SolidBrush(Color.FromArgb(34, c));
        g.FillPath(fill, tri);
        // For a 30-wide rectangle the outline pen is max(2, 2.5), which is 2.5.
        using var pen = new Pen(c, Math.Max(2f, r.Width / 12f)) { LineJoin = LineJoin.Round };
        g.DrawPath(pen, tri);

        using var mark = new Pen(c, Math.Max(2f, r.Width / 9f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        int cx = r.X + r.Width / 2;
        // For a height of 30, the stroke runs from Y+10 to Bottom-10.
        g.DrawLine(mark, cx, r.Y + r.Height / 3, cx, r.Bottom - r.Height / 3);
        using var dot = new SolidBrush(c);
        // For a width of 30, the dot is 4 wide, starts 2 left of the centre, and sits 7 above the
        // bottom.
        g.FillEllipse(dot, cx - r.Width / 14, r.Bottom - r.Height / 4, r.Width / 7, r.Width / 7);
    }

    /// <summary>아래로 내려오는 화살표 — '받으면 됩니다' 쪽.</summary>
    private static void DrawDownArrow(Graphics g, Rectangle r, Color c)
    {
        // For a 28-wide icon the pen is max(2.4, 2.8), which is 2.8.
        using var pen = new Pen(c, Math.Max(2.4f, r.Width / 10f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        int cx = r.X + r.Width / 2;
        // For a height of 28, the shaft runs from Y+3 down to Bottom-9. The tip of the chevron
        // meets the shaft at that end.
        g.DrawLine(pen, cx, r.Y + r.Height / 8, cx, r.Bottom - r.Height / 3);
        g.DrawLines(pen, new[]
        {
            new Point(cx - r.Width / 4, r.Bottom - r.Height / 2),
            new Point(cx, r.Bottom - r.Height / 3),
            new Point(cx + r.Width / 4, r.Bottom - r.Height / 2),
        });
        g.DrawLine(pen, r.X + r.Width / 5, r.Bottom - r.Height / 10, r.Right - r.Width / 5, r.Bottom - r.Height / 10);
    }

    /// <summary>
    /// Converts 96-DPI units to pixels for the form's current DPI. The cast truncates, so 3 at 120
    /// DPI gives 3.75, which becomes 3.
    /// </summary>
    private int Cnz(int v) => (int)(v * this.CurrentDpi / 96f);
}
