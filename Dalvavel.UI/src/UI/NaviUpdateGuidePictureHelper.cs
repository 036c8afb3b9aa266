using System.Diagnostics;
using System.IO;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

/// <summary>
/// 내비 업데이트 안내 그림 — 본사 안내 페이지를 창으로 띄우고, 이 PC 에 둔 안내 그림 폴더를 엽니다.
/// 폴더에 같은 이름의 안내 페이지가 있으면 인터넷 없이도 그것을 보여 줍니다.
/// </summary>
internal static class NaviUpdateGuidePictureHelper
{
    /// <summary>업데이트 진행(백업 뒤 계속) 안내 페이지.</summary>
    public const string GuideUrlUpdate = "http://dalvavel.example/DALVAVEL/newver/guide/update.htm";

    /// <summary>안내 그림을 두는 폴더(%ProgramData%\Dalvavel\guide).</summary>
    public static string GuideFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvavel", "guide");

    /// <summary>폴더에 같은 이름의 페이지가 있으면 그 파일 주소, 없으면 받은 주소 그대로.</summary>
    public static string GetEffectiveWebPageUrl(string guideUrl)
    {
        try
        {
            string name = Path.GetFileName(new Uri(guideUrl).AbsolutePath);
            string local = name.Length == 0 ? "" : Path.Combine(GuideFolder, name);
            if (local.Length > 0 && File.Exists(local)) return new Uri(local).AbsoluteUri;
        }
        catch { }
        return guideUrl;
    }

    /// <summary>안내 페이지를 메인 창 위에 띄웁니다(WebView2 가 없으면 기본 브라우저로).</summary>
    public static void ShowGuideWindow(MainForm owner, string guideUrl)
    {
        var f = new WebView2Form(guideUrl, "업데이트 안내", null, true);
        if (owner == null || owner.IsDisposed) f.Show();
        else f.Show(owner);
    }

    /// <summary>안내 그림 폴더를 탐색기로 엽니다(없으면 만듭니다). 못 열면 false.</summary>
    public static bool OpenFolderInExplorer()
    {
        try
        {
            Directory.CreateDirectory(GuideFolder);
            Process.Start("explorer.exe", "\"" + GuideFolder + "\"");
            return true;
        }
        catch { return false; }
    }
}
