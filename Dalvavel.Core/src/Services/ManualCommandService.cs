namespace Dalvavel.Core.Services;

/// <summary>
/// 손으로 넣은 동기화 명령(O-1, O-2 …) 목록. 목록이 비면 OnBecameEmpty 에 그 종류를 알린다.
/// </summary>
public sealed class ManualCommandService
{
    public static ManualCommandService Instance { get; } = new();

    public sealed record Bcmd(string Kind, bool IsActive);

    public Action<string>? OnBecameEmpty;

    readonly Dictionary<string, Bcmd> _added = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>이 종류로 넣어 둔 명령. 없으면 꺼진 빈 명령.</summary>
    public Bcmd GetAddedBcmd(string kind)
    {
        lock (_added) return _added.TryGetValue(kind, out var b) ? b : new Bcmd(kind, false);
    }
}
