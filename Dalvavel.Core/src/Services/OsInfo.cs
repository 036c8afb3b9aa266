namespace Dalvavel.Core.Services;

/// <summary>
/// Windows 버전 진단. Environment.OSVersion 은 매니페스트의 호환성 선언에 따라
/// 낮게 보고될 수 있으니 실제 빌드는 kernel32 파일 버전과 레지스트리로 따로 읽는다.
/// </summary>
public static class OsInfo
{
    /// <summary>
    /// -1 means not read yet. 0 means reading failed, and that result is also kept.
    /// </summary>
    private static int _realBuild = -1;

    public static string Text()
        => $"{Name()} ({Bits()})";

    // 낮은 Windows 로 다루게 하는 시험용 표식 파일 경로 — 지금은 읽지 않는다
    public static string TestFlagPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Dalvavel", "low-windows-test.txt");
    public static bool ForcedLow => false;

    public static bool Win7OrBelow()
    {
        var v = Environment.OSVersion.Version;
        if (v.Major > 6) return false;   // Windows 10 이상
        // 호환성 선언 때문에 낮게 보고돼도 실제 빌드로 Win10 이상을 가린다
        if (RealBuild() >= 10240) return false;   // 10.0.10240 = Win10 1507
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (k?.GetValue("CurrentBuildNumber") is string s && int.TryParse(s, out var b)
                && b >= 10240) return false;
        }
        catch { }
        // 6.1 이하 (Vista·7 과 그 이전)
        if (v.Major < 6) return true;
        // Vista is 6.0 and 7 is 6.1. Windows 8 (6.2) and 8.1 (6.3) return false.
        return v.Minor <= 1;
    }

    // 강제 표식이 있거나, 10 미만으로 보고되고 실제 빌드도 10240 미만일 때
    public static bool BelowWin10()
    {
        if (ForcedLow) return true;
        if (Environment.OSVersion.Version.Major >= 10) return false;
        int real = RealBuild();
        // An unreadable build (0) is not treated as below Windows 10.
        return real > 0 && real < 10240;
    }

    /// <summary>kernel32.dll 파일 버전의 빌드 번호와 레지스트리 CurrentBuildNumber 중 큰 값.
    /// 못 읽으면 0. 한 번 읽은 값은 기억해 둔다.</summary>
    public static int RealBuild()
    {
        if (_realBuild >= 0) return _realBuild;
        int real = 0;
        try
        {
            var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(
                Path.Combine(Environment.SystemDirectory, "kernel32.dll"));
            // FileMajorPart 0 means no version resource was read. For example, 10.0.19041.x gives
            // 19041.
            if (v.FileMajorPart > 0) real = Math.Max(real, v.FileBuildPart);
        }
        catch { }
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // CurrentBuildNumber is stored as a string value.
            if (k?.GetValue("CurrentBuildNumber") is string s && int.TryParse(s, out var b))
                real = Math.Max(real, b);
        }
        catch { }
        _realBuild = real;
        return real;
    }

    // OS 의 비트 수
    public static string Bits() =>
        Environment.Is64BitOperatingSystem ? "64비트" : "32비트";

    public static string Name()
    {
        var v = Environment.OSVersion.Version;
        if (v.Major >= 10)
            return v.Build < 22000 ? "Microsoft Windows 10" : "Microsoft Windows 11";
        int real = RealBuild();
        if (real >= 10240)
            return real < 22000 ? "Microsoft Windows 10" : "Microsoft Windows 11";
        // Major 6 with minor 0 is Vista. Other majors print the raw version, for example
        // "Microsoft Windows 5.1.2600.0".
        return v.Major == 6 ? v.Minor switch
        {
            3 => "Microsoft Windows 8.1",
            2 => "Microsoft Windows 8",
            1 => "Microsoft Windows 7",
            _ => "Microsoft Windows Vista",
        } : $"Microsoft Windows {v}";
    }
}
