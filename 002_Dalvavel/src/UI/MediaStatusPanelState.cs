namespace Dalvavel.UI;

/// <summary>
/// 꽂힘 동기화 상태 칸에 보일 한 장면. 값이 같으면 같은 장면이라 다시 그리지 않는다(record 의 값 비교).
/// </summary>
public sealed record MediaStatusPanelState(string Kind, string Text)
{
    /// <summary>결과를 기다리는 중 — text 는 칸에 보일 문구.</summary>
    public static MediaStatusPanelState WaitingResult(string text) => new("waiting", text ?? "");
}
