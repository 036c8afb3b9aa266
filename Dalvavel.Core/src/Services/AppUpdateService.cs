using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 맵토리 자신의 업데이트 — 새 판·요구 판·'켤 때만' 배포는 본사 DB(app_option)에, 설치 파일은 downloads.example 에 있다.
/// 요구 판보다 낮은 판은 로그인을 막는다(MainForm 이 LastRequired 를 본다).
/// </summary>
public class AppUpdateService
{
    const string ConnectionString = "Server=db.example;Database=appdb;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";
    const string DownloadBase = "https://downloads.example/";

    public const string SetupFileName = "DalvavelSmartManagerSetup.exe";

    /// <summary>마지막으로 읽은 요구 판(DB 를 못 읽을 때 쓴다).</summary>
    public static Version? LastKnownRequired;

    static int _updating;

    public class DownloadStatus
    {
        public long Received;
        public long? Total;
        public int Percent;
        public long DoneMb;
        public long TotalMb;
        public string Eta = "";
    }

    readonly bool _test;

    /// <summary>test 면 시험본(채널 test)을 본다.</summary>
    public AppUpdateService(bool test = false) => _test = test;

    /// <summary>마지막 확인에서 읽은 요구 판. 못 읽었으면 null.</summary>
    public Version? LastRequired { get; private set; }

    /// <summary>마지막으로 받은 설치 파일의 종류("전체 설치본" 등).</summary>
    public string LastPackageKind { get; private set; } = "";

    public static bool IsUpdatingNow() => Volatile.Read(ref _updating) != 0;

    static async Task<string?> ReadOptionAsync(string name)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT value FROM app_option WHERE name=@name", conn);
        cmd.Parameters.AddWithValue("@name", name);
        var v = await cmd.ExecuteScalarAsync();
        return v == null || v == DBNull.Value ? null : Convert.ToString(v)?.Trim();
    }

    static Version? ParseVersion(string? s) => Version.TryParse((s ?? "").Trim().TrimStart('v', 'V'), out var v) ? v : null;

    /// <summary>본사가 정한 요구 판(app_required). 못 읽으면 null.</summary>
    public static async Task<Version?> RequiredVersionFromDbAsync()
    {
        try
        {
            var v = ParseVersion(await ReadOptionAsync("app_required"));
            if (v != null) LastKnownRequired = v;
            return v;
        }
        catch { return null; }
    }

    /// <summary>정식본(app_version_live)·시험본(app_version_test) 판. forceFresh 는 받아 두었던 값을 쓰지 않는다.</summary>
    public static async Task<Version?> ReadLiveVersionAsync(bool test = false, bool forceFresh = false)
    {
        try { return ParseVersion(await ReadOptionAsync(test ? "app_version_test" : "app_version_live")); }
        catch { return null; }
    }

    /// <summary>'켤 때만' 배포 중인가(app_startup_only = 1).</summary>
    public static async Task<bool> StartupOnlyAsync(bool fresh)
    {
        try { return (await ReadOptionAsync("app_startup_only")) == "1"; }
        catch { return false; }
    }

    /// <summary>
    /// 지금 판보다 새 판이 있으면 그 판, 없으면 null. 요구 판도 함께 읽어 LastRequired 에 둔다.
    /// </summary>
    public async Task<Version?> CheckForUpdateAsync(Version cur)
    {
        LastRequired = await RequiredVersionFromDbAsync();
        var server = await ReadLiveVersionAsync(_test);
        return IsNewer(server, cur) ? server : null;
    }

    /// <summary>판 비교 — 빠진 자리는 0 으로 본다(2026.8.20 = 2026.8.20.0).</summary>
    public static bool IsNewer(Version? server, Version cur) =>
        server != null && Norm(server) > Norm(cur);

    static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    static string DownloadDir => Path.Combine(Path.GetTempPath(), "Dalvavel", "update");

    /// <summary>설치 파일을 받아 그 경로를 돌려준다(진행은 progress 로).</summary>
    public async Task<string> DownloadInstallerAsync(IProgress<DownloadStatus> progress, Action<string>? appendLog)
    {
        Interlocked.Exchange(ref _updating, 1);
        try
        {
            string path = await DownloadAsync(DownloadBase + SetupFileName, progress, appendLog);
            LastPackageKind = "설치본";
            return path;
        }
        catch { Interlocked.Exchange(ref _updating, 0); throw; }
    }

    /// <summary>손으로 설치할 전체 설치본을 받는다. 못 받으면 "".</summary>
    public async Task<string> DownloadFullInstallerAsync(IProgress<DownloadStatus> progress, Action<string>? appendLog)
    {
        try
        {
            string path = await DownloadAsync(DownloadBase + SetupFileName, progress, appendLog);
            LastPackageKind = "전체 설치본";
            return path;
        }
        catch (Exception ex)
        {
            appendLog?.Invoke("[업데이트] 설치 파일을 받지 못했습니다: " + ex.Message);
            return "";
        }
    }

    static async Task<string> DownloadAsync(string url, IProgress<DownloadStatus> progress, Action<string>? log)
    {
        Directory.CreateDirectory(DownloadDir);
        string path = Path.Combine(DownloadDir, SetupFileName);
        string part = path + ".part";
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        long? total = resp.Content.Headers.ContentLength;
        var sw = Stopwatch.StartNew();
        using (var src = await resp.Content.ReadAsStreamAsync())
        using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write))
        {
            var buf = new byte[81920];
            long got = 0;
            int n;
            long lastTick = 0;
            while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await dst.WriteAsync(buf, 0, n);
                got += n;
                if (sw.ElapsedMilliseconds - lastTick < 200) continue;
                lastTick = sw.ElapsedMilliseconds;
                progress.Report(Status(got, total, sw.Elapsed.TotalSeconds));
            }
            progress.Report(Status(got, total, sw.Elapsed.TotalSeconds));
        }
        if (File.Exists(path)) File.Delete(path);
        File.Move(part, path);
        log?.Invoke($"[업데이트] 설치 파일을 받았습니다: {path}");
        return path;
    }

    static DownloadStatus Status(long got, long? total, double seconds)
    {
        var s = new DownloadStatus { Received = got, Total = total, DoneMb = got / (1024 * 1024) };
        if (total is long t && t > 0)
        {
            s.TotalMb = t / (1024 * 1024);
            s.Percent = (int)(got * 100 / t);
            double rate = seconds > 0 ? got / seconds : 0;
            s.Eta = rate > 0 ? $"{(t - got) / rate:0}초 남음" : "";
        }
        return s;
    }

    /// <summary>받은 설치 파일을 조용히(/VERYSILENT) 돌리고, 설치가 끝나면 새 판을 띄우게 한다.</summary>
    public void ApplyAndRestart(string filePath, Action<string>? appendLog, string currentVer, string serverVer, bool showWindow)
    {
        appendLog?.Invoke($"[업데이트] v{currentVer} → v{serverVer} 설치를 시작합니다.");
        string args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /LOG=\"" + Path.Combine(Path.GetTempPath(), "dalvavel_update.log") + "\""
                      + (showWindow ? "" : " /quiet-start");
        Process.Start(new ProcessStartInfo(filePath, args) { UseShellExecute = true });
    }

    /// <summary>판은 그대로 두고 맵토리만 다시 띄운다.</summary>
    public void RestartOnly(Action<string>? appendLog)
    {
        string exe = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        appendLog?.Invoke("[재시작] 맵토리를 다시 띄웁니다.");
        // 지금 창이 닫힐 시간을 준 뒤 띄운다
        Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & start \"\" \"" + exe + "\"") { UseShellExecute = false, CreateNoWindow = true });
    }
}
