namespace Dalvavel.Core.Services;

/// <summary>
/// 카드에 쓴 것이 남는지 본 결과 — Ok 는 쓰고 다시 읽은 것이 같았는지, Steps 는 단계별 걸린 시간.
/// </summary>
public record CardPersistCheck(bool Ok, Dictionary<string, string> Steps)
{
    /// <summary>쓰기 시험이 제한 시간을 넘겨 멈췄다.</summary>
    public bool OnCardWriteHangs { get; init; }
    /// <summary>안전하게 남길 수 없는 까닭(로그 꼬리). 없으면 "".</summary>
    public string ReasonSafePersist { get; init; } = "";
    /// <summary>쓴 것이 아예 남지 않았다(읽기 전용·내용 다름).</summary>
    public bool SafePersistHardFail { get; init; }
}
