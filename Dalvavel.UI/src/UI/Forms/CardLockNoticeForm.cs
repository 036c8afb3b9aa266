namespace Dalvavel.UI.Forms;

/// <summary>
/// 메모리가 잠겨(읽기전용) 쓰지 못할 때의 안내 — 잠금 스위치(LK) 그림과 푸는 차례를 카드로 띄운다.
/// fullRestore 면 포맷(전체 복구)이 잠금 때문에 실패한 뒤, 아니면 메모리를 읽다 막힌 뒤의 안내다.
/// </summary>
public static class CardLockNoticeForm
{
    public static void Show(IWin32Window? owner, char letter, bool fullRestore, string? detail)
    {
        string d = (detail ?? "").Trim();
        string lead = fullRestore
            ? $"{letter}: 메모리가 읽기전용이라 포맷하지 못했습니다. 잠금 스위치가 잠김(LOCK) 쪽에 있으면 카드에 아무것도 쓸 수 없습니다."
            : $"{letter}: 메모리를 읽는 데 너무 오래 걸려 이 메모리는 뺄 때까지 건드리지 않습니다. 잠금 스위치가 걸렸거나 접촉이 나쁜 경우가 많습니다.";
        if (d.Length > 0) lead += " (" + d + ")";
        GuideCard.Show(owner,
            fullRestore ? "메모리가 잠겨 있습니다" : "메모리를 읽지 못했습니다",
            $"{letter}: 드라이브",
            lead,
            new[]
            {
                "메모리를 리더기에서 빼세요.",
                "카드 옆의 작은 잠금 스위치를 위쪽(잠금 풀림)으로 밀어 올리세요.",
                "끝까지 한 번에 꾹 다시 꽂은 뒤 " + (fullRestore ? "포맷을 다시 누르세요." : "[드라이브 새로고침]을 누르세요."),
                "스위치를 풀어도 그대로면 카드가 수명을 다해 스스로 잠근 것입니다 — 다른 메모리로 바꿔 주세요.",
            },
            warn: true, cardArt: GuideCard.CardArt.LockSwitch);
    }
}
