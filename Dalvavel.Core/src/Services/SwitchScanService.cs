using System.Diagnostics;
using System.IO;

namespace Dalvavel.Core.Services;

/// <summary>
/// 꽂힌 이동식 드라이브를 훑어 내비 카드가 아닌 파일함(읽기 전용으로 보는 것)을 고르고,
/// 카드의 읽기 속도(맨 위 목록 읽기 시간)를 잰다.
/// </summary>
public sealed class SwitchScanService
{
    public static SwitchScanService Instance { get; } = new();

    /// <summary>목록 읽기가 이보다 느리면 나쁜 카드로 확정.</summary>
    const double AwfulSeconds = 3.0;

    readonly Dictionary<char, double> _lastIo = new();

    /// <summary>지켜보는 파일함 글자 — 준비된 이동식 드라이브 중 지도 표식이 없는 것.</summary>
    public HashSet<char> GetWatchedLetters()
    {
        var set = new HashSet<char>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                    if (MemoryCardAnalyzer.AnalyzeAll(d.Name).Any(x => x.Category != null)) continue;
                    set.Add(char.ToUpperInvariant(d.Name[0]));
                }
                catch { }
            }
        }
        catch { }
        return set;
    }

    public bool IsCardConfirmedAwful(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        if (SlowMediaGuard.IsSuspect(letter)) return true;
        return Measure(letter) >= AwfulSeconds;
    }

    /// <summary>잰 읽기 시간 한 줄 — 예 "목록 0.12초". 못 재면 "".</summary>
    public string FormatCardIo(int letter)
    {
        char l = char.ToUpperInvariant((char)letter);
        double s;
        lock (_lastIo) if (!_lastIo.TryGetValue(l, out s)) s = -1;
        if (s < 0) s = Measure(l);
        return s < 0 ? "" : $"목록 {s:0.00}초";
    }

    double Measure(char letter)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            Directory.GetFileSystemEntries(letter + ":\\");
            double s = sw.Elapsed.TotalSeconds;
            lock (_lastIo) _lastIo[letter] = s;
            return s;
        }
        catch { return -1; }
    }
}
