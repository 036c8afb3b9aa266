using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Dalvavel.Core.Services;

/// <summary>
/// WebView2 런타임 - 프로그램의 '첨부' 칸(본문 안에 보이는 화면)에 필요합니다.
/// 마이크로소프트가 만든 것으로, 윈도우 11에는 대부분 기본으로 깔려 있고
/// 윈도우 10의 일부는 없습니다. '첨부' 칸을 쓰려면 반드시 있어야 하므로
/// 빠뜨리면 컴퓨터마다 따로 설치해 줘야 하는 절차가 생깁니다. 그래서 프로그램이 직접 챙깁니다.
///
/// 깔려 있는지는 여러 자리를 봅니다 - 일부만 보면 '없다'고 잘못 알려
/// 멀쩡한 사람에게 설치 절차를 돌릴 수 있습니다.
/// </summary>
public static class WebView2Runtime
{
    // 마이크로소프트 '안정 버전' 제품 코드
    private const string ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    /// <summary>
    /// 정해 두면 레지스트리보다 먼저 불러 봅니다. true를 주면 '깔려 있음'으로 봅니다.
    /// </summary>
    public static Func<bool>? AvailabilityProbe;
    private static readonly string[] BootstrapUrls = new[]
    {
        // 1) 자체 서버에 올려 둔 설치기
        "https://dl.example/newver/smartmanager/MicrosoftEdgeWebview2Setup.exe",
        // 2) 최후의 수단 - 진짜 설치기가 아니라 1.5MB짜리 '내려받기 도우미'입니다.
        //    '조용한 설치' 명령을 지원합니다. 실제 설치는 이 도우미가 따로 이어서 합니다.
        @"https://go.microsoft.com/fwlink/p/?LinkId=2124703",
    };
    private static int _fakeMissingLeft = 2;

    public static bool IsMissing()
    {
        try
        {
            var probe = AvailabilityProbe;
            if (probe != null)
            {
                // Only a true result ends the check early; false or an exception falls through to
                // the registry locations.
                try { if (probe()) return false; } catch { /* 확인 실패 - 아래 방식으로 넘김 */ }
            }
            // 32비트 기록 자리
            if (HasPv(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\" + ClientKey)) return false;
            if (HasPv(Registry.LocalMachine, @"SOFTWARE\" + ClientKey)) return false;   // 64비트(단일) 버전
            if (HasPv(Registry.CurrentUser, @"SOFTWARE\" + ClientKey)) return false;    // 이 사람만 깔림
            return true;
        }
        catch
        {
            // Any error while checking reports "not missing", so InstallAsync then returns true
            // without downloading.
            return false;
        }
    }
    private static bool HasPv(RegistryKey root, string path)
    {
        using var k = root.OpenSubKey(path);
        var pv = k?.GetValue("pv") as string ?? "";
        return pv.Length > 0 && pv != "0.0.0.0";
    }

    /// <summary>
    /// 없으면 내려받아 조용히 설치합니다. 설치기 자체가 '설치 완료'라고
    /// 알려줘도 믿지 않고 다시 확인합니다.
    /// maxSec까지만 기다리고 안 끝나도 설치기를 건드리지 않고 돌아옵니다.
    /// 반환: 이제 쓸 수 있으면 true (이미 있었어도 true).
    /// </summary>
    public static async Task<bool> InstallAsync(Action<string>? log = null, int maxSec = 180)
    {
        if (!IsMissing())
        {
            Log(log, "[WebView2] 이미 깔려 있습니다.");
            return true;
        }
        // 0) 프로그램 폴더에 설치기가 이미 들어 있으면 인터넷을 타지 않습니다.
        //    인터넷 없는 컴퓨터도 설치할 수 있습니다.
        var exe = "";
        try
        {
            var bundled = Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe");
            if (File.Exists(bundled)) { exe = bundled; Log(log, "[WebView2] 앱 폴더의 설치기를 씁니다."); }
        }
        catch { /* 못 봄 - 내려받기로 넘김 */ }

        // 1) 설치기 받기 - 두 자리를 차례로 봅니다.
        if (exe.Length == 0)
        {
        // Every source writes to the same temp path, so each attempt overwrites the previous file.
        var tmp = Path.Combine(Path.GetTempPath(), "DalvavelWebView2Setup.exe");
        foreach (var url in BootstrapUrls)
        {
            try
            {
                Log(log, "[WebView2] 설치기를 받는 중입니다(1.6MB)...");
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                using var src = await http.GetStreamAsync(url);
                using (var dst = File.Create(tmp)) await src.CopyToAsync(dst);
                // 받은 파일의 크기로 확인합니다 - 1.5MB '내려받기 도우미'도 통과하도록.
                if (new FileInfo(tmp).Length < 512_000)
                    throw new IOException("받은 파일이 너무 작습니다");
                // exe is set only after the size check, so a failed or too-small download leaves
                // it empty and the next source is tried.
                exe = tmp;
            }
            catch (Exception ex)
            {
                Log(log, $"[WebView2] 못 받았습니다({ex.Message}) - 다른 자리로 다시 해 봅니다.");
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* 다음 자리에서 덮어쓰면 됨 */ }
                continue;
            }
            // This is reached only after a successful download; failures hit continue instead.
            break;
        }
        if (exe.Length == 0)
        {
            Log(log, "[WebView2] 설치기를 어디서도 받지 못했습니다.");
            return false;
        }
        }
        try
        {
            Log(log, "[WebView2] 설치 중입니다. 1~2분 걸릴 수 있습니다...");
            // 2) 조용한 설치 - /install 을 빼면 화면이 뜨기는 하나 조작을 안
            //    받아들여 끝나지 않습니다.
            var psi = new ProcessStartInfo(exe, "/silent /install")
            { UseShellExecute = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            if (p == null) { Log(log, "[WebView2] 설치기를 띄우지 못했습니다."); return false; }
            var sw = Stopwatch.StartNew();
            // This polls every 500 ms, so the default 180 seconds means about 360 checks.
            while (!p.HasExited && sw.Elapsed.TotalSeconds < maxSec)
                await Task.Delay(500);
            if (!p.HasExited)
            {
                // 설치기를 그대로 두고 돌아옵니다.
                Log(log, $"[WebView2] {maxSec}초 안에 안 끝났습니다 - 설치는 그대로 두고 기다리지 않습니다.");
                // The installer may still be running here, and a later IsMissing call can still
                // find the runtime.
                return false;
            }
            // 3) 끝난 뒤 실제 점검 - 설치기의 말을 그대로 믿지 않습니다
            var ok = !IsMissing();
            // The exit code is only logged; the result comes from the registry recheck.
            Log(log, ok
                ? "[WebView2] 설치가 끝났습니다."
                : $"[WebView2] 설치기가 끝났는데(코드 {p.ExitCode}) 런타임이 아직 안 보입니다.");
            return ok;
        }
        catch (Exception ex)
        {
            Log(log, "[WebView2] 설치 중 문제가 생겼습니다: " + ex.Message);
            return false;
        }
    }

    // 기록 함수가 문제를 일으켜도 설치는 계속합니다
    private static void Log(Action<string>? log, string message)
    {
        // Exceptions from the caller's log delegate never reach the install steps.
        try { log?.Invoke(message); } catch { /* 기록 실패는 무시 */ }
    }
}
