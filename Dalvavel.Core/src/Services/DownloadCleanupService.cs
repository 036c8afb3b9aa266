using System.IO;
using Dalvavel.Core.Models;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 받아 둔 지도 파일 비우기 — 각 갈래의 받는 폴더 안만 비우고 폴더는 남긴다.
/// 드라이브 맨 위(D:\ 같은 자리)는 절대 비우지 않는다.
/// </summary>
public static class DownloadCleanupService
{
    const string ConnectionString = "Server=db.example;Database=appdb;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>이만큼도 안 남은 디스크의 받는 폴더가 자동 비움 대상.</summary>
    public const long LowRoomBytes = 20L * 1024 * 1024 * 1024;

    static readonly VendorCategory[] Categories =
        { VendorCategory.GiniMappy, VendorCategory.Inavi, VendorCategory.Atlan, VendorCategory.FineDrive, VendorCategory.HyundaiKia };

    public static bool AnyUpdaterRunning() => ExternalUpdaterService.AnyUpdaterRunning();

    /// <summary>본사가 정한 자동 비움 방식(0 = 끔, 1 = 기록만, 2 = 비움). 못 읽으면 0.</summary>
    public static async Task<int> AutoFreeModeAsync()
    {
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("SELECT value FROM app_option WHERE name=@name", conn);
            cmd.Parameters.AddWithValue("@name", "autofree_mode");
            var v = await cmd.ExecuteScalarAsync();
            return v == null || v == DBNull.Value ? 0 : int.TryParse(Convert.ToString(v)?.Trim(), out int m) ? m : 0;
        }
        catch { return 0; }
    }

    /// <summary>받는 폴더들 — 공통 자리와 갈래별 자리 중 있는 것, 드라이브 맨 위는 뺀다.</summary>
    static List<string> DownloadDirs(DalvavelSettings settings)
    {
        var dirs = new List<string>();
        var all = new[] { settings.DownloadPath ?? "" }.Concat(Categories.Select(c => settings.GetChosenDownloadPath(c)));
        foreach (var raw in all)
        {
            string d = raw.Trim().TrimEnd('\\', '/');
            if (d.Length == 0 || IsRoot(d) || !Directory.Exists(d)) continue;
            if (!dirs.Any(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase))) dirs.Add(d);
        }
        return dirs;
    }

    static bool IsRoot(string dir)
    {
        try
        {
            string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            string root = (Path.GetPathRoot(full) ?? "").TrimEnd('\\', '/');
            return full.Length <= root.Length;
        }
        catch { return true; }
    }

    /// <summary>폴더 안 파일 크기 합. 못 읽는 파일은 뺀다.</summary>
    public static long ContentBytes(string dir)
    {
        long sum = 0;
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                try { sum += new FileInfo(f).Length; } catch { }
        }
        catch { }
        return sum;
    }

    /// <summary>폴더는 두고 안의 것만 지운다. stopRequested 가 true 를 주면 그 자리에서 멈춘다.</summary>
    public static void DeleteKeeping(string dir, Func<bool>? stopRequested)
    {
        if (string.IsNullOrWhiteSpace(dir) || IsRoot(dir) || !Directory.Exists(dir)) return;
        foreach (var f in Directory.GetFiles(dir))
        {
            if (stopRequested?.Invoke() == true) return;
            try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { }
        }
        foreach (var d in Directory.GetDirectories(dir))
        {
            if (stopRequested?.Invoke() == true) return;
            try { Directory.Delete(d, true); } catch { DeleteKeeping(d, stopRequested); }
        }
    }

    /// <summary>종료 때 자동 삭제 — 받는 폴더를 비우고 비운 곳 수를 돌려준다.</summary>
    public static int DeleteDownloadedFiles(DalvavelSettings settings)
    {
        int n = 0;
        foreach (var d in DownloadDirs(settings))
        {
            if (ContentBytes(d) == 0 && Directory.GetFileSystemEntries(d).Length == 0) continue;
            DeleteKeeping(d, null);
            n++;
        }
        return n;
    }

    /// <summary>디스크가 좁은(LowRoomBytes 미만) 받는 폴더 — (폴더, 비울 수 있는 바이트, 그 디스크 여유).</summary>
    public static List<(string, long, long)> LowRoomTargets(DalvavelSettings a0)
    {
        var list = new List<(string, long, long)>();
        foreach (var d in DownloadDirs(a0))
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(d))!);
                if (!drive.IsReady || drive.AvailableFreeSpace >= LowRoomBytes) continue;
                long bytes = ContentBytes(d);
                if (bytes > 0) list.Add((d, bytes, drive.AvailableFreeSpace));
            }
            catch { }
        }
        return list;
    }
}
