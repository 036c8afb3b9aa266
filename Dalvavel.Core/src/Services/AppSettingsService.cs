using System.IO;
using System.Text;
using System.Text.Json;

namespace Dalvavel.Core.Services;

/// <summary>
/// 환경설정 읽기·쓰기 — %AppData%\Dalvavel\settings.json (UTF-8, BOM 없음).
/// 파일이 없거나 깨졌으면 기본값으로 읽는다. 쓰기는 임시 파일에 쓴 뒤 바꿔 끼운다.
/// </summary>
public class AppSettingsService
{
    /// <summary>받는 자리를 쓸 수 없는 까닭. 두 이름은 같은 값이다(화면마다 부르는 이름이 다름).</summary>
    public enum DownloadPathIssue
    {
        NetworkPath,
        RemovableOrOptical,
        Unavailable,
        AccessDenied,
        Network = NetworkPath,
        Removable = RemovableOrOptical,
        Missing = Unavailable,
        NotWritable = AccessDenied,
    }

    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    readonly string _path;

    public AppSettingsService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalvavel", "settings.json")) { }

    internal AppSettingsService(string path) => _path = path;

    public DalvavelSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new DalvavelSettings();
            var s = JsonSerializer.Deserialize<DalvavelSettings>(File.ReadAllText(_path, Encoding.UTF8), JsonOpts);
            if (s == null) return new DalvavelSettings();
            s.PortHintsOff ??= new List<string>();
            return s;
        }
        catch { return new DalvavelSettings(); }
    }

    // 실패하면 false — 원래 파일은 그대로 남는다
    public bool Save(DalvavelSettings s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, JsonOpts), new UTF8Encoding(false));
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(tmp, _path);
            return true;
        }
        catch { return false; }
    }

    // 한 값만 바꿔 저장(다른 설정 무손실)
    void Change(Action<DalvavelSettings> edit)
    {
        var s = Load();
        edit(s);
        Save(s);
    }

    public bool GetAutoDeleteOnExit() => Load().AutoDeleteOnExit;
    public bool GetAutoStartOnLogon() => Load().AutoStartOnLogon;
    public string GetAutoStartExe() => Load().AutoStartExe ?? "";
    public void SetAutoStartExe(string p) => Change(s => s.AutoStartExe = p ?? "");
    public bool GetGreetingVoice() => Load().GreetingVoice;
    public void SetGreetingVoice(bool soundOn) => Change(s => s.GreetingVoice = soundOn);
    public bool GetKeepVendorAfterDone() => Load().KeepVendorAfterDone;
    public bool GetRecentWork() => Load().RecentWork;
    public bool GetRedetectTold() => Load().RedetectTold;
    public void SetRedetectTold(bool told) => Change(s => s.RedetectTold = told);
    public bool GetSafeRoadGuide() => Load().SafeRoadGuide;

    // 자리 안내를 끈 리더기(종류@장치 이름) - 대소문자 구분 없이 본다
    public bool IsPortHintOff(string offKey) =>
        Load().PortHintsOff.Any(k => string.Equals(k, offKey, StringComparison.OrdinalIgnoreCase));

    public void SetPortHintOff(string offKey)
    {
        if (string.IsNullOrWhiteSpace(offKey) || IsPortHintOff(offKey)) return;
        Change(s => s.PortHintsOff.Add(offKey));
    }

    /// <summary>
    /// 설치기 런처와 같은 판정 — 빈 자리는 설치기 기본값이라 문제 없음(null).
    /// 네트워크·이동식/광학·장치 없음·쓰기 안 됨 순으로 본다.
    /// </summary>
    public static DownloadPathIssue? DownloadPathProblem(string current)
    {
        string path = (current ?? "").Trim();
        if (path.Length == 0) return null;
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            return DownloadPathIssue.NetworkPath;
        string root;
        try { root = Path.GetPathRoot(path) ?? ""; }
        catch { return DownloadPathIssue.Unavailable; }
        if (root.Length == 0) return DownloadPathIssue.Unavailable;
        try
        {
            var drive = new DriveInfo(root);
            if (drive.DriveType == DriveType.Network) return DownloadPathIssue.NetworkPath;
            if (drive.DriveType is DriveType.Removable or DriveType.CDRom) return DownloadPathIssue.RemovableOrOptical;
            if (drive.DriveType == DriveType.NoRootDirectory || !drive.IsReady) return DownloadPathIssue.Unavailable;
        }
        catch { return DownloadPathIssue.Unavailable; }
        // 실제로 한 번 써 본다 (가득 참·읽기 전용·백신 차단)
        try
        {
            Directory.CreateDirectory(path);
            string probe = Path.Combine(path, "~dalvavel_write_test.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return null;
        }
        catch { return DownloadPathIssue.AccessDenied; }
    }

    public static bool IsUsableDownloadPath(string original) =>
        !string.IsNullOrWhiteSpace(original) && DownloadPathProblem(original) == null;
}
