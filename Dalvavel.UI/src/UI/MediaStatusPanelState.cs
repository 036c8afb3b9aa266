namespace Dalvavel.UI;

/// <summary>
/// 꽂힘 동기화 상태 칸에 보일 한 장면. 값이 같으면 같은 장면이라 다시 그리지 않는다(record 의 값 비교).
/// </summary>
public sealed record MediaStatusPanelState(string Kind, string Text)
{
    /// <summary>결과를 기다리는 중 — text 는 칸에 보일 문구.</summary>
    public static MediaStatusPanelState WaitingResult(string text) => new("waiting", text ?? "");
}

/// <summary>자동화가 알려 오는 진행 문구를 상태 칸의 장면으로 바꾼다.</summary>
public static class MediaStatusPanelLogic
{
    /// <summary>빈 문구는 장면을 바꾸지 않는다(null).</summary>
    public static MediaStatusPanelState? FromProgressMessage(string? message) =>
        string.IsNullOrWhiteSpace(message) ? null : new MediaStatusPanelState("progress", message!.Trim());
}
