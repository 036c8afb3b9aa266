using System.IO;
using System.Net.Http;

namespace Dalvavel.Core.Services;

/// <summary>
/// 아이나비 제품사진 — 기기 고르기 창에 보일 사진을 본사 서버에서 받아 이 PC 에 캐시합니다.
/// 목록(list.txt)은 한 줄에 "파일이름 ⇥ 바이트 수". 이미 같은 크기로 받아 둔 것은 다시 받지 않습니다.
/// </summary>
public static class InaviProductImageService
{
    private const string BaseUrl = "http://dl.mapfiles.example/inavi/photos/";

    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>진행 기록을 받을 곳(없으면 남기지 않음).</summary>
    public static Action<string>? Log { get; set; }

    private static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvavel", "inavi-photos");

    /// <summary>목록을 받아 캐시에 없는 사진(또는 크기가 다른 사진)만 받습니다. 동시에 두 번 돌지 않습니다.</summary>
    public static async Task EnsureCacheAsync()
    {
        if (!await Gate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            string list;
            try { list = await http.GetStringAsync(BaseUrl + "list.txt").ConfigureAwait(false); }
            catch (Exception ex) { Log?.Invoke("[아이나비 사진] 목록을 못 받았습니다: " + ex.Message); return; }

            Directory.CreateDirectory(CacheDir);
            int got = 0, failed = 0;
            foreach (var raw in list.Replace("\r\n", "\n").Split('\n'))
            {
                var f = raw.Split('\t');
                string name = Path.GetFileName(f[0].Trim());
                if (name.Length == 0 || name.StartsWith("#", StringComparison.Ordinal)) continue;
                long size = f.Length > 1 && long.TryParse(f[1].Trim(), out var n) ? n : -1;
                string dest = Path.Combine(CacheDir, name);
                if (File.Exists(dest) && (size < 0 || new FileInfo(dest).Length == size)) continue;
                try
                {
                    var bytes = await http.GetByteArrayAsync(BaseUrl + Uri.EscapeDataString(name)).ConfigureAwait(false);
                    if (size >= 0 && bytes.Length != size) { failed++; continue; }
                    File.WriteAllBytes(dest + ".받는중", bytes);
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(dest + ".받는중", dest);
                    got++;
                }
                catch { failed++; }
            }
            if (got > 0 || failed > 0)
                Log?.Invoke($"[아이나비 사진] 제품사진 {got}장을 새로 받았습니다" + (failed > 0 ? $" (못 받은 것 {failed}장)" : "") + ".");
        }
        finally { Gate.Release(); }
    }
}
