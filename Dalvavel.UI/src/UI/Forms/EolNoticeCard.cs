namespace Dalvavel.UI.Forms;

/// <summary>
/// 제조사가 지도 업그레이드를 끝낸 모델(본사 보관본도 없음)을 골랐을 때 알리는 카드.
/// </summary>
public static class EolNoticeCard
{
    /// <summary>categoryName 은 제조사 갈래(비면 빼고), modelName 은 모델 이름. 모달.</summary>
    public static void Show(IWin32Window? owner, string categoryName, string modelName)
    {
        string who = (categoryName ?? "").Trim();
        string model = (modelName ?? "").Trim();
        string name = who.Length > 0 && model.Length > 0 ? "[" + who + "] " + model : who + model;
        UiStyle.ShowNotice(owner, "🛑", "지도 업그레이드가 끝난 모델입니다",
            (name.Length > 0 ? name + "\n\n" : "")
            + "제조사가 이 모델의 지도 업그레이드를 끝내 더 받을 수 있는 지도가 없습니다.\n"
            + "기기에 들어 있는 지도는 그대로 쓰실 수 있습니다.\n\n"
            + "문의: " + ContactInfo.Who + " 고객센터 " + ContactInfo.Tel,
            UiStyle.Warning);
    }
}
