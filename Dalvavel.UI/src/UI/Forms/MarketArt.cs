using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using Dalvavel.Core.Models;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 장터 화면의 색·그림 — 분류 색과 그림, 사진 칸, 올린 지 얼마나 됐는지, 사진 줄이기.
/// </summary>
public static class MarketArt
{
    public static readonly Color Gold = Color.FromArgb(226, 156, 32);
    public static readonly Color Ink = Color.FromArgb(26, 32, 44);
    public static readonly Color Sub = Color.FromArgb(120, 128, 140);

    /// <summary>분류 색. 모르는 분류는 기타 색.</summary>
    public static Color CategoryColor(string category) => category switch
    {
        "네비게이션" => Color.FromArgb(26, 111, 209),
        "블랙박스" => Color.FromArgb(52, 64, 92),
        "자동차용품" => Color.FromArgb(0, 150, 136),
        "매장사고팔기" => Color.FromArgb(232, 120, 20),
        _ => Color.FromArgb(124, 92, 204),
    };

    public static string CategoryEmoji(string category) => category switch
    {
        "전체" => "🛒",
        "네비게이션" => "🧭",
        "블랙박스" => "📹",
        "자동차용품" => "🚗",
        "매장사고팔기" => "🏪",
        _ => "📦",
    };

    /// <summary>흰색 쪽으로 amount(0~1)만큼 섞는다.</summary>
    public static Color Lighten(Color c, float amount)
    {
        float k = Math.Max(0f, Math.Min(1f, amount));
        return Color.FromArgb(c.A, (int)(c.R + (255 - c.R) * k), (int)(c.G + (255 - c.G) * k), (int)(c.B + (255 - c.B) * k));
    }

    /// <summary>올린 지 얼마나 됐는지: 방금 · n분 전 · n시간 전 · n일 전 · 그 뒤는 날짜.</summary>
    public static string Ago(DateTime createdAt)
    {
        var d = DateTime.Now - createdAt;
        if (d.TotalMinutes < 1) return "방금";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes}분 전";
        if (d.TotalDays < 1) return $"{(int)d.TotalHours}시간 전";
        if (d.TotalDays < 7) return $"{(int)d.TotalDays}일 전";
        return createdAt.Year == DateTime.Now.Year ? createdAt.ToString("M월 d일") : createdAt.ToString("yyyy.M.d");
    }

    /// <summary>모서리가 둥근 사각형.</summary>
    public static GraphicsPath RR(Rectangle r, int radius) => UiStyle.RoundedRect(r, radius);

    /// <summary>위 두 모서리만 둥근 사각형(카드 위쪽 사진 칸).</summary>
    public static GraphicsPath TopRounded(Rectangle r, int radius)
    {
        var p = new GraphicsPath();
        int d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d <= 1) { p.AddRectangle(r); return p; }
        p.AddArc(r.X, r.Y, d, d, 180, 90);
        p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        p.AddLine(r.Right, r.Y + d / 2, r.Right, r.Bottom);
        p.AddLine(r.Right, r.Bottom, r.X, r.Bottom);
        p.CloseFigure();
        return p;
    }

    /// <summary>
    /// 분류 그림 — 분류 색 바탕에 그 분류의 물건을 단순한 도형으로 그린다.
    /// t(초)에 따라 살짝 떠다니고, id 로 그림마다 바탕 빛의 자리가 다르다.
    /// </summary>
    public static void DrawCategoryArt(Graphics g, Rectangle r, string category, float t, int id)
    {
        if (r.Width <= 2 || r.Height <= 2) return;
        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var c = CategoryColor(category);
        using (var bg = new LinearGradientBrush(r, Lighten(c, 0.55f), c, 60f))
            g.FillRectangle(bg, r);
        // 바탕 빛 — 그림마다 자리가 다르다
        float gx = r.X + r.Width * (0.25f + 0.5f * ((id * 37 % 10) / 10f));
        float gy = r.Y + r.Height * 0.3f;
        float gr = Math.Max(r.Width, r.Height) * 0.45f;
        using (var gp = new GraphicsPath())
        {
            gp.AddEllipse(gx - gr, gy - gr, gr * 2, gr * 2);
            using var pb = new PathGradientBrush(gp) { CenterColor = Color.FromArgb(90, 255, 255, 255), SurroundColors = new[] { Color.FromArgb(0, 255, 255, 255) } };
            g.FillPath(pb, gp);
        }

        float s = Math.Min(r.Width, r.Height) * 0.5f;                   // 그림 크기
        float bob = (float)Math.Sin((t + id * 0.13f) * Math.PI * 2) * s * 0.04f;
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f + bob;
        // 그림자
        using (var sh = new SolidBrush(Color.FromArgb(50, 0, 0, 0)))
            g.FillEllipse(sh, cx - s * 0.45f, cy + s * 0.48f - bob, s * 0.9f, s * 0.12f);

        using var white = new SolidBrush(Color.White);
        using var dark = new SolidBrush(Color.FromArgb(40, 48, 64));
        using var ink = new SolidBrush(c);
        using var pen = new Pen(c, Math.Max(1f, s * 0.05f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        switch (category)
        {
            case "네비게이션":
            {
                // 화면 + 지도 길 + 핀
                var scr = RectangleF.FromLTRB(cx - s * 0.55f, cy - s * 0.38f, cx + s * 0.55f, cy + s * 0.38f);
                using (var p = UpdateProgressCard.Rounded(scr, s * 0.08f)) g.FillPath(dark, p);
                var map = RectangleF.Inflate(scr, -s * 0.06f, -s * 0.06f);
                g.FillRectangle(white, map);
                g.DrawBezier(pen, map.X, map.Bottom - s * 0.1f, map.X + map.Width * 0.4f, map.Bottom - s * 0.05f,
                    map.X + map.Width * 0.5f, map.Y + s * 0.1f, map.Right, map.Y + s * 0.12f);
                float px = map.X + map.Width * 0.62f, py = map.Y + map.Height * 0.42f;
                using (var pin = new SolidBrush(Color.FromArgb(220, 60, 50)))
                {
                    g.FillEllipse(pin, px - s * 0.09f, py - s * 0.18f, s * 0.18f, s * 0.18f);
                    g.FillPolygon(pin, new[] { new PointF(px - s * 0.07f, py - s * 0.05f), new PointF(px + s * 0.07f, py - s * 0.05f), new PointF(px, py + s * 0.08f) });
                }
                g.FillEllipse(white, px - s * 0.035f, py - s * 0.125f, s * 0.07f, s * 0.07f);
                break;
            }
            case "블랙박스":
            {
                // 몸체 + 렌즈 + 녹화 불
                var body = RectangleF.FromLTRB(cx - s * 0.5f, cy - s * 0.3f, cx + s * 0.5f, cy + s * 0.3f);
                using (var p = UpdateProgressCard.Rounded(body, s * 0.12f)) g.FillPath(dark, p);
                g.FillEllipse(white, cx - s * 0.24f, cy - s * 0.24f, s * 0.48f, s * 0.48f);
                g.FillEllipse(dark, cx - s * 0.17f, cy - s * 0.17f, s * 0.34f, s * 0.34f);
                using (var lens = new SolidBrush(Lighten(c, 0.3f))) g.FillEllipse(lens, cx - s * 0.09f, cy - s * 0.09f, s * 0.18f, s * 0.18f);
                int blink = (int)(t * 2) % 2 == 0 ? 255 : 90;
                using (var rec = new SolidBrush(Color.FromArgb(blink, 230, 50, 50))) g.FillEllipse(rec, body.Right - s * 0.16f, body.Y + s * 0.07f, s * 0.08f, s * 0.08f);
                g.FillRectangle(dark, cx - s * 0.06f, body.Y - s * 0.14f, s * 0.12f, s * 0.15f);
                break;
            }
            case "자동차용품":
            {
                // 자동차 옆모습
                var lower = RectangleF.FromLTRB(cx - s * 0.6f, cy - s * 0.05f, cx + s * 0.6f, cy + s * 0.25f);
                using (var p = UpdateProgressCard.Rounded(lower, s * 0.1f)) g.FillPath(white, p);
                var cab = new[] { new PointF(cx - s * 0.35f, cy - s * 0.05f), new PointF(cx - s * 0.2f, cy - s * 0.32f),
                                  new PointF(cx + s * 0.22f, cy - s * 0.32f), new PointF(cx + s * 0.4f, cy - s * 0.05f) };
                g.FillPolygon(white, cab);
                using (var win = new SolidBrush(Lighten(c, 0.5f)))
                    g.FillPolygon(win, new[] { new PointF(cx - s * 0.26f, cy - s * 0.08f), new PointF(cx - s * 0.16f, cy - s * 0.26f),
                                               new PointF(cx + s * 0.18f, cy - s * 0.26f), new PointF(cx + s * 0.31f, cy - s * 0.08f) });
                foreach (float wx in new[] { cx - s * 0.33f, cx + s * 0.33f })
                {
                    g.FillEllipse(dark, wx - s * 0.14f, cy + s * 0.1f, s * 0.28f, s * 0.28f);
                    g.FillEllipse(white, wx - s * 0.06f, cy + s * 0.18f, s * 0.12f, s * 0.12f);
                }
                break;
            }
            case "매장사고팔기":
            {
                // 가게 — 줄무늬 차양 + 문
                var wall = RectangleF.FromLTRB(cx - s * 0.5f, cy - s * 0.15f, cx + s * 0.5f, cy + s * 0.45f);
                g.FillRectangle(white, wall);
                int stripes = 6;
                float sw = s * 1.1f / stripes;
                for (int i = 0; i < stripes; i++)
                {
                    var st = new RectangleF(cx - s * 0.55f + i * sw, cy - s * 0.42f, sw, s * 0.3f);
                    g.FillRectangle(i % 2 == 0 ? ink : white, st);
                    g.FillPie(i % 2 == 0 ? ink : white, st.X, st.Bottom - sw / 2, sw, sw, 0, 180);
                }
                g.FillRectangle(dark, cx - s * 0.12f, cy + s * 0.08f, s * 0.24f, s * 0.37f);
                using (var win = new SolidBrush(Lighten(c, 0.6f)))
                {
                    g.FillRectangle(win, cx - s * 0.42f, cy + s * 0.05f, s * 0.22f, s * 0.2f);
                    g.FillRectangle(win, cx + s * 0.2f, cy + s * 0.05f, s * 0.22f, s * 0.2f);
                }
                break;
            }
            default:
            {
                // 상자
                var front = new[] { new PointF(cx - s * 0.42f, cy - s * 0.12f), new PointF(cx + s * 0.08f, cy - s * 0.12f),
                                    new PointF(cx + s * 0.08f, cy + s * 0.42f), new PointF(cx - s * 0.42f, cy + s * 0.42f) };
                var side = new[] { new PointF(cx + s * 0.08f, cy - s * 0.12f), new PointF(cx + s * 0.42f, cy - s * 0.3f),
                                   new PointF(cx + s * 0.42f, cy + s * 0.24f), new PointF(cx + s * 0.08f, cy + s * 0.42f) };
                var top = new[] { new PointF(cx - s * 0.42f, cy - s * 0.12f), new PointF(cx - s * 0.08f, cy - s * 0.3f),
                                  new PointF(cx + s * 0.42f, cy - s * 0.3f), new PointF(cx + s * 0.08f, cy - s * 0.12f) };
                using (var fb = new SolidBrush(Color.FromArgb(214, 168, 110))) g.FillPolygon(fb, front);
                using (var sb = new SolidBrush(Color.FromArgb(184, 136, 82))) g.FillPolygon(sb, side);
                using (var tb = new SolidBrush(Color.FromArgb(236, 196, 140))) g.FillPolygon(tb, top);
                using (var tape = new Pen(Color.FromArgb(250, 240, 220), s * 0.06f))
                    g.DrawLine(tape, cx - s * 0.25f, cy - s * 0.21f, cx + s * 0.25f, cy - s * 0.21f);
                break;
            }
        }
        g.SmoothingMode = old;
    }

    // 썸네일 바이트 → 그림 (같은 바이트는 한 번만 푼다)
    private static readonly ConditionalWeakTable<byte[], Image> _thumbs = new();

    /// <summary>카드의 사진 칸 — 사진이 있으면 칸을 꽉 채워(가운데를 잘라) 그리고, 없으면 분류 그림.</summary>
    public static void DrawPhotoArea(Graphics g, Rectangle photo, MarketPost it, float t)
    {
        Image? img = null;
        if (it.Thumb is { Length: > 0 } bytes)
        {
            if (!_thumbs.TryGetValue(bytes, out img))
            {
                try { img = Image.FromStream(new MemoryStream(bytes)); _thumbs.Add(bytes, img); }
                catch { img = null; }
            }
        }
        if (img == null) { DrawCategoryArt(g, photo, it.Category, t, it.Id); return; }
        float f = Math.Max((float)photo.Width / img.Width, (float)photo.Height / img.Height);
        float w = img.Width * f, h = img.Height * f;
        var old = g.InterpolationMode;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, photo.X + (photo.Width - w) / 2, photo.Y + (photo.Height - h) / 2, w, h);
        g.InterpolationMode = old;
    }

    /// <summary>견본 글에 끼울 제품 사진 — 분류 그림을 사진 크기로 그린다.</summary>
    public static Bitmap RenderProductPhoto(string category, int width, int height)
    {
        var bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
        using var g = Graphics.FromImage(bmp);
        DrawCategoryArt(g, new Rectangle(0, 0, bmp.Width, bmp.Height), category, 0.3f, category.Length);
        return bmp;
    }

    /// <summary>보기용으로 줄인 JPEG — 가로가 maxWidth 를 넘으면 줄인다.</summary>
    public static byte[] MakeThumb(Image photo, int maxWidth) => Jpeg(photo, maxWidth, 80L);

    /// <summary>본 화질 JPEG — 긴 변 1600px 까지만(더 크면 줄인다).</summary>
    public static byte[] MakeFull(Image p)
    {
        int longSide = Math.Max(p.Width, p.Height);
        int maxW = longSide > 1600 ? (int)(p.Width * 1600.0 / longSide) : p.Width;
        return Jpeg(p, maxW, 90L);
    }

    private static byte[] Jpeg(Image src, int maxWidth, long quality)
    {
        int w = Math.Max(1, Math.Min(src.Width, maxWidth));
        int h = Math.Max(1, (int)Math.Round(src.Height * (double)w / src.Width));
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, w, h);
        }
        using var ms = new MemoryStream();
        var codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
        if (codec == null) { bmp.Save(ms, ImageFormat.Jpeg); return ms.ToArray(); }
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        bmp.Save(ms, codec, ep);
        return ms.ToArray();
    }
}
