using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

/// <summary>
/// 꽂힌 메모리의 맨 위를 읽어 어떤 지도(제조사·모델 표식)가 들었는지 본다.
/// 표식: 아이나비 = iNavi* 폴더·Device.uid, 지니·맵피 = SpeedNavi*/GNA/GNX/Mappy 폴더·VersionInfo.ver 와 맨 위 *.ver,
/// 파인 = Finesn.bin + Photo\*.jpg, 아틀란 = *_INFO.txt, 순정 = data_*.mcd·newmaribox\real\*.db,
/// 엔나비 = ENNAVI*, 엠피온 = MPEON*, JY = JYMAP. DCIM·NPKI·scr_* 같은 것은 지도 표식이 아니다.
/// </summary>
public static class MemoryCardAnalyzer
{
    static readonly string[] SystemDirs = { "System Volume Information", "$RECYCLE.BIN", "RECYCLER", "LOST.DIR" };
    static readonly string[] GiniDirs = { "GNA", "GNX", "Mappy" };
    static readonly Regex McdName = new(@"^data_[^\x00-\x20]*\.mcd$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly string[] BlackboxDirs = { "normal", "event", "parking", "driving", "motion", "record", "evt", "park", "blackbox", "manual_rec" };
    static readonly string[] VideoExts = { ".avi", ".mp4", ".mov", ".ts" };

    /// <summary>맨 위 항목 이름 — 폴더는 끝에 '\'. 시스템 폴더는 뺀다. 못 읽으면 빈 목록.</summary>
    public static List<string> ListCardTopEntries(string name)
    {
        var list = new List<string>();
        try
        {
            foreach (var d in Directory.GetDirectories(name))
            {
                var n = Path.GetFileName(d);
                if (SystemDirs.Any(s => s.Equals(n, StringComparison.OrdinalIgnoreCase))) continue;
                list.Add(n + "\\");
            }
            foreach (var f in Directory.GetFiles(name)) list.Add(Path.GetFileName(f));
        }
        catch { }
        return list;
    }

    /// <summary>블랙박스 메모리인가 — 브랜드 표식, 맨 위 영상 파일, 또는 녹화 폴더 두 개 이상.</summary>
    public static bool LooksLikeBlackboxCard(List<string> top)
    {
        if (top.Count == 0) return false;
        if (BlackboxCardService.IdentifyBrand(top) != null) return true;
        if (top.Any(e => !e.EndsWith('\\') && VideoExts.Contains(Path.GetExtension(e).ToLowerInvariant()))) return true;
        int recDirs = top.Count(e => e.EndsWith('\\') && BlackboxDirs.Contains(e.TrimEnd('\\').ToLowerInvariant()));
        return recDirs >= 2;
    }

    /// <summary>카드 하나의 지도 표식을 모두 읽는다. 늘 하나 이상(모르는 카드도 한 줄)을 돌려준다.</summary>
    public static List<CardDetection> AnalyzeAll(string root)
    {
        var dets = new List<CardDetection>();
        var top = ListCardTopEntries(root);
        var dirs = top.Where(e => e.EndsWith('\\')).Select(e => e.TrimEnd('\\')).ToList();
        var files = top.Where(e => !e.EndsWith('\\')).ToList();
        bool HasDir(Func<string, bool> p) => dirs.Any(p);
        bool StartsDir(string prefix) => HasDir(d => d.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        bool HasFile(string n) => files.Any(f => f.Equals(n, StringComparison.OrdinalIgnoreCase));

        // JY 지도 — 이 표식이 있으면 다른 흐름은 타지 않는다(MainForm 이 먼저 본다)
        if (StartsDir("JYMAP") || HasFile("JYMAP.ver"))
            dets.Add(new CardDetection { Category = VendorCategory.Other, IsJyMap = true, ModelDescription = "JY 네비게이션", SearchKeyword = "JY", Notice = "JY 네비게이션 지도 메모리입니다. 본사 보관 지도로 설치합니다." });

        // 아이나비
        bool inaviMap = StartsDir("iNavi");
        bool uidFile = HasFile("Device.uid");
        if (inaviMap || uidFile)
        {
            var d = new CardDetection { Category = VendorCategory.Inavi, SearchKeyword = "아이나비" };
            d.IsInavi3dCard = HasDir(n => n.StartsWith("iNavi", StringComparison.OrdinalIgnoreCase) && n.IndexOf("3D", StringComparison.OrdinalIgnoreCase) >= 0);
            if (uidFile) d.InaviUidLine = FirstLine(Path.Combine(root, "Device.uid"));
            d.InaviUidMissing = inaviMap && d.InaviUidLine.Length == 0;
            d.MemoryVersions = files.Where(IsModelVer).Select(f => f[..^4]).ToList();
            d.MemoryVersion = d.MemoryVersions.FirstOrDefault() ?? "";
            d.ModelDescription = d.IsInavi3dCard ? "아이나비3D" : "아이나비";
            d.AutoStart = d.InaviUidLine.Length > 0 || d.MemoryVersion.Length > 0;
            d.Notice = d.InaviUidMissing ? "아이나비 지도는 있는데 기기 식별 파일(Device.uid)이 없습니다." : "아이나비 지도 메모리입니다.";
            dets.Add(d);
        }

        // 지니·맵피 — 맨 위 *.ver 가 모델 표식
        bool giniMap = StartsDir("SpeedNavi") || HasDir(n => GiniDirs.Any(g => g.Equals(n, StringComparison.OrdinalIgnoreCase)))
                       || HasFile("VersionInfo.ver");
        if (giniMap && !(inaviMap || uidFile))
        {
            var vers = files.Where(IsModelVer).ToList();
            var d = new CardDetection { Category = VendorCategory.GiniMappy, SearchKeyword = "지니", MemoryVersions = vers };
            d.MemoryVersion = vers.FirstOrDefault() ?? "";
            d.GiniVerMissing = vers.Count == 0;
            d.IsTuix = top.Any(e => e.IndexOf("TUIX", StringComparison.OrdinalIgnoreCase) >= 0);
            var (model, _) = CardBackupService.ReadGiniVersion(root);
            d.ModelDescription = model.Length > 0 ? model : (StartsDir("Mappy") ? "맵피" : "지니");
            d.AutoStart = vers.Count > 0;
            d.Notice = d.GiniVerMissing ? "지니·맵피 지도는 있는데 버전 파일(*.ver)이 없습니다." : "지니·맵피 지도 메모리입니다.";
            dets.Add(d);
        }

        // 파인드라이브(사진) · 아틀란(_INFO.txt) — 파인 카드는 두 표식을 함께 갖는다
        var infos = files.Where(f => f.EndsWith("_INFO.txt", StringComparison.OrdinalIgnoreCase)).ToList();
        if (HasFile("Finesn.bin"))
        {
            var photos = new List<string>();
            var photoDir = dirs.FirstOrDefault(n => n.Equals("Photo", StringComparison.OrdinalIgnoreCase));
            if (photoDir != null)
                try { photos = Directory.GetFiles(Path.Combine(root, photoDir), "*.jpg").Select(Path.GetFileName).ToList(); } catch { }
            var d = new CardDetection { Category = VendorCategory.FineDrive, SearchKeyword = "파인드라이브", ModelDescription = "파인드라이브" };
            d.MemoryVersions = photos.Concat(infos).ToList();
            d.MemoryVersion = d.MemoryVersions.FirstOrDefault() ?? "";
            d.FineNoPhoto = photos.Count == 0;
            d.AutoStart = d.MemoryVersions.Count > 0;
            d.Notice = d.FineNoPhoto ? "파인드라이브 카드인데 모델 사진(Photo)이 없습니다." : "파인드라이브 지도 메모리입니다.";
            dets.Add(d);
        }
        else if (infos.Count > 0 || StartsDir("ATLAN"))
        {
            dets.Add(new CardDetection
            {
                Category = VendorCategory.Atlan, SearchKeyword = "아틀란", ModelDescription = "아틀란",
                MemoryVersions = infos, MemoryVersion = infos.FirstOrDefault() ?? "", AutoStart = infos.Count > 0,
                Notice = "아틀란 지도 메모리입니다.",
            });
        }

        // 순정(렉스녹스 data_*.mcd · 마리박스 newmaribox\real\*.db)
        var mcds = files.Where(f => McdName.IsMatch(f)).ToList();
        var mari = new List<string>();
        try
        {
            var real = Path.Combine(root, "newmaribox", "real");
            if (Directory.Exists(real)) mari = Directory.GetFiles(real, "*.db").Select(Path.GetFileName).ToList();
        }
        catch { }
        if (mcds.Count + mari.Count > 0)
        {
            var keys = mcds.Concat(mari).ToList();
            dets.Add(new CardDetection
            {
                Category = VendorCategory.Oem, SearchKeyword = "순정", ModelDescription = mcds.Count > 0 ? "순정 내비(렉스녹스)" : "순정 내비(마리박스)",
                MemoryVersions = keys, MemoryVersion = keys[0], AutoStart = true, Notice = "순정 내비 메모리입니다.",
            });
        }

        // 엔나비·엠피온 — DB 에 없으면 그 갈래 모델을 모두 올린다
        var ennavi = top.FirstOrDefault(e => e.StartsWith("ENNAVI", StringComparison.OrdinalIgnoreCase) || e.StartsWith("엔나비", StringComparison.Ordinal));
        if (ennavi != null)
        {
            string dim = ennavi.IndexOf("3D", StringComparison.OrdinalIgnoreCase) >= 0 ? "3D" : ennavi.IndexOf("2D", StringComparison.OrdinalIgnoreCase) >= 0 ? "2D" : "";
            dets.Add(new CardDetection { Category = VendorCategory.Other, IsEnNavi = true, EnNaviDimension = dim, SearchKeyword = "엔나비", ModelDescription = "엔나비" + (dim.Length > 0 ? " " + dim : ""), Notice = "엔나비 지도 메모리입니다. 본사 보관 지도로 설치합니다." });
        }
        if (top.Any(e => e.StartsWith("MPEON", StringComparison.OrdinalIgnoreCase) || e.StartsWith("엠피온", StringComparison.Ordinal)))
            dets.Add(new CardDetection { Category = VendorCategory.Other, IsMpeon = true, SearchKeyword = "엠피온", ModelDescription = "엠피온", Notice = "엠피온 지도 메모리입니다. 본사 보관 지도로 설치합니다." });

        if (dets.Count > 0) return dets;

        // 지도 표식이 없는 카드 — 블랙박스·빈 카드·모르는 카드
        var unknown = new CardDetection { ModelDescription = "알 수 없는 메모리", Notice = "메모리에서 지도를 찾지 못했습니다. 모델을 검색해 골라 주세요." };
        if (LooksLikeBlackboxCard(top)) unknown.IgnoredReason = "블랙박스 메모리";
        else if (top.Count == 0) unknown.IgnoredReason = "빈 메모리";
        else
        {
            // 모르는 카드도 맨 위 *.ver 는 표식으로 남긴다(학습·진단용)
            unknown.MemoryVersions = files.Where(IsModelVer).ToList();
            unknown.MemoryVersion = unknown.MemoryVersions.FirstOrDefault() ?? "";
        }
        return new List<CardDetection> { unknown };
    }

    /// <summary>검색 말풍선에 쓸 갈래 — 빼지 않은 첫 카드의 것.</summary>
    public static string SearchKeywordForCard(List<CardDetection> dets) =>
        dets.Where(d => d.IgnoredReason.Length == 0).Select(d => d.SearchKeyword).FirstOrDefault(k => k.Length > 0) ?? "";

    /// <summary>
    /// 지니 *.ver 이름의 첫 토큰으로 순정 브랜드를 본다 — HM·HMC·HYUNDAI = 현대, KM·KMC·KIA = 기아, GN·GENESIS = 제네시스.
    /// GNA_·GNX_ 는 지니 자체 이름이라 브랜드가 아니다.
    /// </summary>
    public static VendorCategory? DeduceOemBrandFromVerName(string? candidate)
    {
        string n = (candidate ?? "").Trim();
        if (n.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
        string head = n.Split(new[] { '_', '-', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToUpperInvariant() ?? "";
        return head switch
        {
            "HM" or "HMC" or "HYUNDAI" => VendorCategory.OemHyundai,
            "KM" or "KMC" or "KIA" => VendorCategory.OemKiaGenesis,
            "GN" or "GENESIS" => VendorCategory.OemGenesis,
            _ => null,
        };
    }

    /// <summary>Device.uid 줄에서 기종 코드 — 첫 구분자('_', '|', ',', 공백) 앞. ".ver" 는 뗀다.</summary>
    public static string CodeFromUidLine(string? inaviUidLine)
    {
        string s = (inaviUidLine ?? "").Trim();
        int cut = s.IndexOfAny(new[] { '_', '|', ',', ' ', '\t' });
        if (cut >= 0) s = s[..cut];
        if (s.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
        return s.Trim();
    }

    /// <summary>3D 로 확정된 코드 — 코드 이름에 3D 가 들어 있다.</summary>
    public static bool IsConfirmedInavi3dCode(string fromVerForCode) =>
        (fromVerForCode ?? "").IndexOf("3D", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>화면에 보일 3D 기종 이름 — ".ver"·"_3D" 꼬리를 떼고 대문자로.</summary>
    public static string Inavi3dDisplayName(string ver3d)
    {
        string s = (ver3d ?? "").Trim();
        if (s.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
        if (s.EndsWith("_3D", StringComparison.OrdinalIgnoreCase)) s = s[..^3];
        return s.ToUpperInvariant();
    }

    /// <summary>진단용 글자 풀이 — 글자 수와, 보이지 않는 글자·한글 아닌 비ASCII 글자의 코드.</summary>
    public static string DescribeText(string s)
    {
        var odd = s.Where(c => c < 0x20 || c == 0x7F || (c > 0x7E && !(c >= 0xAC00 && c <= 0xD7A3)))
                   .Distinct().Select(c => "U+" + ((int)c).ToString("X4")).ToList();
        return s + " (" + s.Length + "자" + (odd.Count > 0 ? ", " + string.Join(" ", odd) : "") + ")";
    }

    /// <summary>아이나비 네비 카드인가 — 볼륨 이름 DHANC_VOLUME_* 이거나 iNavi 지도·Device.uid 가 있다.</summary>
    public static bool IsInavi(char dl) => IsInavi(dl.ToString());

    public static bool IsInavi(string dl)
    {
        try
        {
            string root = dl.Length <= 2 ? dl.TrimEnd(':') + ":\\" : dl;
            var di = new DriveInfo(root);
            if (di.IsReady && di.VolumeLabel.StartsWith("DHANC_VOLUME", StringComparison.OrdinalIgnoreCase)) return true;
            return AnalyzeAll(root).Any(d => d.Category == VendorCategory.Inavi);
        }
        catch { return false; }
    }

    /// <summary>차량용(순정) 메모리인가 — data_*.mcd 나 newmaribox\real\*.db 가 있다.</summary>
    public static bool IsNaviRemovable(string name) =>
        AnalyzeAll(name).Any(d => d.Category == VendorCategory.Oem);

    /// <summary>
    /// 카드에 쓴 것이 남는지 — 작은 파일을 쓰고 비운 뒤 다시 읽어 같은지 본다.
    /// 8초를 넘기면 멈춘 것으로 본다.
    /// </summary>
    public static CardPersistCheck CheckNaviCardPersistence(string root)
    {
        var steps = new Dictionary<string, string>();
        string probe = Path.Combine(root, "~dalvavel_persist.tmp");
        var sw = Stopwatch.StartNew();
        var work = Task.Run(() =>
        {
            byte[] data = Encoding.ASCII.GetBytes("dalvavel " + DateTime.Now.Ticks);
            using (var fs = new FileStream(probe, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(data, 0, data.Length);
                fs.Flush(true);
            }
            steps["write"] = sw.ElapsedMilliseconds + "ms";
            bool same = File.ReadAllBytes(probe).SequenceEqual(data);
            steps["read"] = sw.ElapsedMilliseconds + "ms";
            File.Delete(probe);
            return same;
        });
        try
        {
            if (!work.Wait(8000))
                return new CardPersistCheck(false, steps) { OnCardWriteHangs = true, ReasonSafePersist = "쓰기 시험 8초 넘게 멈춤" };
            return work.Result
                ? new CardPersistCheck(true, steps)
                : new CardPersistCheck(false, steps) { SafePersistHardFail = true, ReasonSafePersist = "쓴 것과 읽은 것이 다름" };
        }
        catch (Exception ex)
        {
            string why = (ex is AggregateException ae ? ae.InnerException ?? ex : ex).Message;
            return new CardPersistCheck(false, steps) { SafePersistHardFail = true, ReasonSafePersist = "쓰기 안 됨: " + why };
        }
    }

    /// <summary>
    /// 순정 카드의 제조사 — card.json 의 maker/brand, 없으면 지니 *.ver 첫 줄의 브랜드 코드(HM·KM·GN),
    /// 그다음 렉스녹스·마리박스 표식.
    /// </summary>
    public static CardMakerId Detect(string root)
    {
        try
        {
            string json = Path.Combine(root, "card.json");
            if (File.Exists(json))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(json));
                foreach (var key in new[] { "maker", "brand", "manufacturer" })
                {
                    if (!doc.RootElement.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) continue;
                    string m = (v.GetString() ?? "").ToUpperInvariant();
                    var b = m.Contains("CCNC") || m.Contains("HYUNDAI") ? CardBrand.HyundaiCCNC
                          : m.Contains("GMS") || m.Contains("KIA") ? CardBrand.KiaGms
                          : m.Contains("GENESIS") ? CardBrand.Genesis : CardBrand.Unknown;
                    if (b != CardBrand.Unknown) return new CardMakerId(b, CategoryOf(b), LabelOf(b), "높음", "card.json " + key + "=" + v.GetString());
                }
            }
        }
        catch { }

        var dets = AnalyzeAll(root);
        foreach (var ver in dets.Where(d => d.Category == VendorCategory.GiniMappy).SelectMany(d => d.MemoryVersions))
        {
            string code = OemSiteCatalog.ReadCardBrandCode(root, ver);
            var b = code == "HM" ? CardBrand.HyundaiCCNC : code == "KM" ? CardBrand.KiaGms : code == "GN" ? CardBrand.Genesis : CardBrand.Unknown;
            if (b != CardBrand.Unknown) return new CardMakerId(b, CategoryOf(b), LabelOf(b), "중간", ver + " 브랜드 코드 " + code);
        }
        var oem = dets.FirstOrDefault(d => d.Category == VendorCategory.Oem);
        if (oem != null) return new CardMakerId(CardBrand.Unknown, VendorCategory.Oem, oem.ModelDescription, "낮음", string.Join(",", oem.MemoryVersions.Take(3)));
        return new CardMakerId(CardBrand.Unknown, null, "모름", "없음", "표식 없음");
    }

    static VendorCategory CategoryOf(CardBrand b) =>
        b == CardBrand.KiaGms ? VendorCategory.Kia : b == CardBrand.Genesis ? VendorCategory.Genesis : VendorCategory.Hyundai;

    static string LabelOf(CardBrand b) =>
        b == CardBrand.KiaGms ? "기아" : b == CardBrand.Genesis ? "제네시스" : "현대";

    // 모델 표식 *.ver — VersionInfo.ver 는 지도 버전이라 뺀다
    static bool IsModelVer(string name) =>
        name.EndsWith(".ver", StringComparison.OrdinalIgnoreCase) && !name.Equals("VersionInfo.ver", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("JYMAP.ver", StringComparison.OrdinalIgnoreCase);

    static string FirstLine(string path)
    {
        try
        {
            foreach (var l in File.ReadLines(path))
                if (l.Trim().Length > 0) return l.Trim();
        }
        catch { }
        return "";
    }
}
