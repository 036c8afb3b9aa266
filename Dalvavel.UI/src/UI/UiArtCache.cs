using System.Collections.Concurrent;
using System.Drawing.Drawing2D;

namespace Dalvavel.UI;

/// <summary>
/// 옆 그림(미니 지도 그림) 자리마다 쓸 그림을 한 번 읽어 둔다 — 프로그램 폴더의 art\{자리}.png.
/// 그림이 없으면 부르는 쪽이 직접 그린다. 움직임·상담 문구를 보일지도 여기서 정한다.
/// </summary>
public static class UiArtCache
{
    /// <summary>그림의 반짝임·카운터 같은 움직임을 보인다.</summary>
    public static bool ShowMotion { get; set; } = true;

    /// <summary>옆 그림 아래에 상담·원격지원 연락처를 보인다.</summary>
    public static bool ShowContact { get; set; } = true;

    // 자리 → 그림(없으면 null). 한 번 읽으면 다시 읽지 않는다.
    private static readonly ConcurrentDictionary<string, Image?> Images = new(StringComparer.OrdinalIgnoreCase);

    private static Image? Load(string slot)
    {
        try
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "art", slot + ".png");
            if (!File.Exists(file)) return null;
            using var fs = File.OpenRead(file);
            return Forms.UiImage.Load(fs);
        }
        catch (Exception) { return null; }
    }

    /// <summary>slot 자리 그림이 있으면 size 를 꽉 채워(가운데 기준으로 잘라) 그리고 true. 없으면 false.</summary>
    public static bool TryDraw(Graphics g, Size size, string slot)
    {
        if (size.Width <= 0 || size.Height <= 0) return false;
        var img = Images.GetOrAdd(slot ?? "", Load);
        if (img == null) return false;
        float k = Math.Max(size.Width / (float)img.Width, size.Height / (float)img.Height);
        float w = img.Width * k, h = img.Height * k;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, (size.Width - w) / 2f, (size.Height - h) / 2f, w, h);
        return true;
    }
}
