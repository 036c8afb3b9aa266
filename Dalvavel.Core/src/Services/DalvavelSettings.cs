using System.Text.Json.Serialization;
using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

/// <summary>
/// 맵토리 환경설정 — %AppData%\Dalvavel\settings.json 한 장(AppSettingsService 가 읽고 씀).
/// 경로가 비어 있으면 각 업데이터의 기본 자리(USER_PROFILE)를 쓴다는 뜻이다.
/// </summary>
public class DalvavelSettings
{
    /// <summary>받는 자리가 쓸 수 없을 때 쓰는 기본 자리.</summary>
    public const string DefaultDownloadPath = @"C:\DALVAVEL";

    // 지도 받는 자리(공통)와 갈래별 데이터 자리 — 비면 공통 자리를 쓴다
    public string DownloadPath { get; set; } = "";
    public string GiniMappyDataPath { get; set; } = "";
    public string InaviDataPath { get; set; } = "";
    public string AtlanFineDataPath { get; set; } = "";
    public string HyundaiKiaDataPath { get; set; } = "";
    public string EnnaviDataPath { get; set; } = "";

    // 로그인 인사말·종료 안내 목소리
    public bool GreetingVoice { get; set; } = true;

    // 본사 원격지원 접속 주소(부모 설정으로 배포, 비면 화면에서 넣는다)
    public string RemoteSupportHost { get; set; } = "";
    public int RemoteSupportPort { get; set; } = 5900;

    // 대기판 인터넷 지연을 재는 핑 주소
    public string PingHost { get; set; } = "1.1.1.1";

    // 아이나비3D 새 제품 등록 창의 '계정 기억하기'
    public string Inavi3dRegSavedId { get; set; } = "";
    public string Inavi3dRegSavedPw { get; set; } = "";

    // 환경설정 선택들 (AppSettingsService.Get…/Set…)
    public bool AutoDeleteOnExit { get; set; }
    public bool AutoStartOnLogon { get; set; } = true;
    public string AutoStartExe { get; set; } = "";
    public bool KeepVendorAfterDone { get; set; }
    public bool RecentWork { get; set; } = true;
    public bool RedetectTold { get; set; }
    public bool SafeRoadGuide { get; set; } = true;
    public List<string> PortHintsOff { get; set; } = new List<string>();

    /// <summary>이 갈래에 고른 자리 — 갈래 자리가 비면 공통 자리(비어 있을 수 있음).</summary>
    public string GetChosenDownloadPath(VendorCategory category)
    {
        string own = category switch
        {
            VendorCategory.GiniMappy => GiniMappyDataPath,
            VendorCategory.Inavi or VendorCategory.Inavi3d or VendorCategory.InaviLg => InaviDataPath,
            VendorCategory.Atlan or VendorCategory.FineDrive or VendorCategory.AtlanFine => AtlanFineDataPath,
            VendorCategory.Hyundai or VendorCategory.Kia or VendorCategory.Genesis or VendorCategory.HyundaiKia => HyundaiKiaDataPath,
            _ => "",
        };
        return string.IsNullOrWhiteSpace(own) ? (DownloadPath ?? "").Trim() : own.Trim();
    }

    /// <summary>
    /// 실제로 받을 자리 — 고른 자리가 쓸 수 있으면 그대로, 비었거나 쓸 수 없으면 UsableDownloadPath.
    /// 갈래가 없으면 공통 자리만 본다.
    /// </summary>
    public string GetEffectiveDownloadPath(VendorCategory? category)
    {
        string chosen = category is VendorCategory c ? GetChosenDownloadPath(c) : (DownloadPath ?? "").Trim();
        if (chosen.Length > 0 && AppSettingsService.DownloadPathProblem(chosen) == null) return chosen;
        return UsableDownloadPath;
    }

    /// <summary>공통 자리가 쓸 수 있으면 그 자리, 아니면 기본 자리(C:\DALVAVEL).</summary>
    [JsonIgnore]
    public string UsableDownloadPath
    {
        get
        {
            string p = (DownloadPath ?? "").Trim();
            return p.Length > 0 && AppSettingsService.IsUsableDownloadPath(p) ? p : DefaultDownloadPath;
        }
    }
}
