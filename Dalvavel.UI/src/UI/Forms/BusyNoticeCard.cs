namespace Dalvavel.UI.Forms;

/// <summary>
/// 다른 업데이트가 진행 중이라 새 설치를 시작하지 않을 때 알리는 카드.
/// </summary>
public static class BusyNoticeCard
{
    /// <summary>진행 중인 일이 끝난 뒤 다시 하도록 안내한다(모달).</summary>
    public static void Notice(IWin32Window? owner)
    {
        UiStyle.ShowNotice(owner, "⏳", "다른 업데이트가 진행 중입니다",
            "지금 다른 업데이트가 진행 중이라 새 설치를 시작하지 않았습니다.\n\n"
            + "진행 중인 업데이트가 끝난 뒤 메모리를 다시 꽂거나\n모델을 다시 골라 주세요.",
            UiStyle.Warning);
    }
}
