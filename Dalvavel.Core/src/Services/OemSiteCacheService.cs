using System.IO;

namespace Dalvavel.Core.Services;

/// <summary>순정 홈페이지에서 읽어 둔 것을 두는 자리.</summary>
public static class OemSiteCacheService
{
    public static string AppDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvavel", "oemsite");
}
