using System.IO;

namespace Dalvavel.Core.Services;

/// <summary>쉐보레 텔레나브 — 내비 SD 카드를 알아봅니다.</summary>
public static class ChevyTelenavService
{
    /// <summary>카드 맨 위에 이름에 "telenav" 가 든 폴더·파일이 있으면 텔레나브 카드로 봅니다. 읽지 못하면 false.</summary>
    public static bool LooksLikeTelenavCard(string name)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(name) || !Directory.Exists(name)) return false;
            return Directory.EnumerateFileSystemEntries(name)
                .Any(p => Path.GetFileName(p).IndexOf("telenav", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch { return false; }
    }
}
