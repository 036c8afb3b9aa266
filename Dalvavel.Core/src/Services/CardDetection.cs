using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

/// <summary>
/// 카드 한 장에서 읽은 지도 하나 — MemoryCardAnalyzer.AnalyzeAll 이 돌려준다.
/// 문자열은 비어 있을 뿐 null 이 아니다. IgnoredReason 이 차 있으면 인식에서 뺀다.
/// </summary>
public class CardDetection
{
    /// <summary>지도 갈래. 모르면 null.</summary>
    public VendorCategory? Category { get; set; }
    /// <summary>대표 표식(버전 파일 이름 등). 없으면 "".</summary>
    public string MemoryVersion { get; set; } = "";
    /// <summary>이 카드의 표식 모두(*.ver, 사진 *.jpg, *_INFO.txt, data_*.mcd …).</summary>
    public List<string> MemoryVersions { get; set; } = new List<string>();
    public string ModelDescription { get; set; } = "";
    /// <summary>안내창에 띄울 한두 줄.</summary>
    public string Notice { get; set; } = "";
    /// <summary>DB 에서 찾으면 바로 설치를 시작해도 되는 카드.</summary>
    public bool AutoStart { get; set; }
    public string IgnoredReason { get; set; } = "";
    /// <summary>검색 말풍선 힌트로 쓸 갈래 이름.</summary>
    public string SearchKeyword { get; set; } = "";

    /// <summary>아이나비 Device.uid 의 첫 줄(기기 열쇠).</summary>
    public string InaviUidLine { get; set; } = "";
    public bool InaviUidMissing { get; set; }
    public bool IsInavi3dCard { get; set; }
    public bool GiniVerMissing { get; set; }
    public bool IsTuix { get; set; }
    public bool FineNoPhoto { get; set; }
    public bool IsJyMap { get; set; }
    public bool IsEnNavi { get; set; }
    /// <summary>엔나비 "2D"·"3D", 모르면 "".</summary>
    public string EnNaviDimension { get; set; } = "";
    public bool IsMpeon { get; set; }
}
