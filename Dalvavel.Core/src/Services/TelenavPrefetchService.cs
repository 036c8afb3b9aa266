using System.IO;

namespace Dalvavel.Core.Services;

/// <summary>텔레나브 지도 미리 받기 — 받아 두는 곳. 디스크 정리에서 비워도 필요할 때 다시 받습니다.</summary>
public static class TelenavPrefetchService
{
    /// <summary>미리 받은 텔레나브 지도를 두는 폴더(%LocalAppData%\Dalvavel\telenav).</summary>
    public static string WorkRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvavel", "telenav");
}
