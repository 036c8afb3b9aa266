namespace Dalvavel.UI.Forms;

/// <summary>
/// 그림 읽기. Image.FromStream 은 스트림을 끝까지 붙잡으므로 읽은 그림을 새 비트맵으로 옮겨
/// 스트림을 바로 닫아도 되게 한다.
/// </summary>
public static class UiImage
{
    /// <summary>스트림의 그림. 그림이 아니거나 읽지 못하면 null.</summary>
    public static Image? Load(Stream? stream)
    {
        if (stream == null) return null;
        try
        {
            using var img = Image.FromStream(stream);
            return new Bitmap(img);
        }
        catch (Exception) { return null; }
    }

    /// <summary>바이트로 받은 그림(서버에서 받은 공지 그림 등). 비었거나 읽지 못하면 null.</summary>
    public static Image? Load(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        using var ms = new MemoryStream(bytes);
        return Load(ms);
    }
}
