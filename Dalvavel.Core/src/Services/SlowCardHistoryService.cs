namespace Dalvavel.Core.Services;

/// <summary>
/// 느린 카드 횟수 — 카드(볼륨 번호)마다 느린 표식을 받은 채 본 횟수를 센다. 세 번이면 나쁜 카드.
/// 프로그램이 도는 동안만 기억한다.
/// </summary>
public sealed class SlowCardHistoryService
{
    public static SlowCardHistoryService Instance { get; } = new();

    const int AwfulCount = 3;
    readonly Dictionary<string, int> _slowSeen = new(StringComparer.OrdinalIgnoreCase);

    static string KeyOf(char letter)
    {
        try { var s = CardBackupService.ReadVolumeSerial(letter + ":\\"); return s.Length > 0 ? s : letter.ToString(); }
        catch { return letter.ToString(); }
    }

    /// <summary>이 카드를 한 번 봤다 — 느린 표식이 있을 때만 센다.</summary>
    public void RecordSeen(char letter)
    {
        if (!SlowMediaGuard.IsSuspect(char.ToUpperInvariant(letter))) return;
        string key = KeyOf(letter);
        lock (_slowSeen) _slowSeen[key] = _slowSeen.TryGetValue(key, out int n) ? n + 1 : 1;
    }

    public bool IsCardAwful(char letter)
    {
        string key = KeyOf(letter);
        lock (_slowSeen) return _slowSeen.TryGetValue(key, out int n) && n >= AwfulCount;
    }
}
