namespace Dalvavel.UI.Forms;

/// <summary>환경설정 창이 여러 창과 나눠 쓰는 것 — 알림 카드와 "최근 작업 표시" 바뀜 알림.</summary>
public static class SettingsForm
{
    /// <summary>최근 작업 표시 설정이 바뀌면 울린다. 듣는 쪽은 창이 닫힐 때 떼어 낸다(정적 이벤트).</summary>
    public static event Action? RecentWorkChanged;

    /// <summary>
    /// 알림 카드(모달). title 앞의 그림 글자("✅  ", "⚠  ")는 띠의 그림으로, 나머지는 제목으로 쓴다.
    /// accent 는 띠 색. owner 가 없거나 닫혔으면 화면 가운데 맨 위에 띄운다.
    /// </summary>
    public static void ShowInfoCard(IWin32Window? owner, string title, string message, Color accent)
    {
        var (icon, text) = UiStyle.SplitTitleIcon(title);
        UiStyle.ShowNotice(owner, icon, text, message ?? "", accent);
    }
}
