/*
 * Resolves a model name typed by the user into a download plan made of one app file and one map
 * file. Lookup normalizes the name and matches it against a fixed table, which gives the app name,
 * the 2D or 3D variant and the version. BuildPlanAsync first requires a table match. It then lists
 * the app folder for that variant, then the root folder, and picks the first file in each whose
 * name matches. Failures come back as a null plan with a message instead of an exception.
 */
namespace Dalvavel.Core.Services;

public sealed class EnNaviInstallService
{
    private const string RootFolderId = "YOUR_ROOT_FOLDER_ID";
    private const string App2dFolderId = "YOUR_APP_2D_FOLDER_ID";
    private const string App3dFolderId = "YOUR_APP_3D_FOLDER_ID";

    /// <summary>
    /// AppName is the file-name prefix searched in the app folder. Is3D and Version together select
    /// the map file prefix.
    /// </summary>
    public sealed record Combo(string AppName, bool Is3D, string Version);

    /// <summary>
    /// Keys must already be in Normalize's form (lowercase, no spaces, dashes, underscores or dots,
    /// '+' spelled "plus"), or Lookup can never reach them.
    /// </summary>
    private static readonly Dictionary<string, Combo> Table = new(StringComparer.Ordinal)
    {
        ["엔나비3dcube"]     = new("Cube",        true,  "1.99"),
        ["엔나비3dprism"]    = new("Prism",       true,  "1.99"),
        ["ml2000"]          = new("ML2000",      true,  "1.99"),
        ["gd7blue3d"]       = new("GD7 Blue 3D", true,  "1.99"),

        ["엔나비3dmax"]      = new("Max",         true,  "5.0"),
        ["ml3000"]          = new("ML3000",      true,  "5.0"),
        ["amigo"]           = new("Amigo",       true,  "5.0"),

        ["엔나비air"]        = new("Air",         false, "5.0"),
        ["엔나비alpha"]      = new("Alpha",       false, "5.0"),
        ["엔나비alphaplus"]  = new("ALPHA PLUS",  false, "5.0"),
        ["엔나비core"]       = new("Core",        false, "5.0"),
        ["엔나비hdplus"]     = new("HD PLUS",     false, "5.0"),
        ["엔나비hd"]         = new("Platinum",    false, "5.0"),
        ["엔나비platinum"]   = new("Platinum",    false, "5.0"),
        ["엔나비wide"]       = new("Wide",        false, "5.0"),
        ["gd7blue"]          = new("GD7",         false, "5.0"),
        ["gd7bluehd"]        = new("GD7 HD",      false, "5.0"),
        ["gd7bluen1"]        = new("GD7 N1",      false, "5.0"),
        ["gd7bluew"]         = new("GD7 Wide",    false, "5.0"),
        ["s100"]             = new("S100",        false, "5.0"),
        ["s100b"]            = new("S100B",       false, "5.0"),
        ["s200"]             = new("S200",        false, "5.0"),
        ["s200b"]            = new("S200B",       false, "5.0"),
        ["s200bc"]           = new("S200BC",      false, "5.0"),
    };

    /// <summary>
    /// A 3D model at version "5.0" gets one hint, any other 3D version gets a second, and every 2D
    /// model gets the third whatever its version.
    /// </summary>
    public static string MapSizeHint(bool is3D, string version)
    {
        if (is3D) return version == "5.0" ? "약 3.8GB" : "약 4.1GB";
        return "약 2.0GB";
    }
    public static string CardSizeHint(bool is3D) => is3D ? "8GB 이상" : "4GB 이상";

    /// <summary>
    /// Null or whitespace gives an empty string, which matches no table key. For example, " ML-2000
    /// " trims and lowercases to "ml-2000", then drops the dash to give "ml2000".
    /// </summary>
    private static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length + 4);
        var lower = s.Trim().ToLowerInvariant();
        foreach (var ch in lower)
        {
            if (ch is ' ' or '-' or '_' or '.') continue;
            // Expanding '+' lets "Alpha+" reach the "엔나비alphaplus"-style keys as "alphaplus".
            if (ch == '+') { sb.Append("plus"); continue; }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    public static Combo? Lookup(string? memoryCell)
        => Table.TryGetValue(Normalize(memoryCell), out var c) ? c : null;

    public static int KnownModelCount => Table.Count;

    public async Task<(Plan? Plan, string Error)> BuildPlanAsync(
        string memoryCell, CancellationToken ct)
    {
        var combo = Lookup(memoryCell);
        if (combo is null)
            return (null, $"'{memoryCell}' 는 자동 조합 대상이 아닙니다.");

        var drive = new DriveFileInstallService();

        List<DriveFileInstallService.DriveEntry> appEntries;
        try { appEntries = await drive.ListFolderAsync(combo.Is3D ? App3dFolderId : App2dFolderId, ct); }
        catch (Exception ex) { return (null, $"구글 드라이브 APP 폴더를 읽지 못했습니다. {ex.Message}"); }

        // Only the first match in listing order is used, so several files sharing the "AppName_"
        // prefix leave the choice to the order the folder listing returns.
        var app = appEntries.FirstOrDefault(e =>
            !e.IsFolder && e.Name.StartsWith(combo.AppName + "_", StringComparison.OrdinalIgnoreCase));
        if (app is null)
            return (null, $"{(combo.Is3D ? "3D" : "2D")} APP 폴더에서 '{combo.AppName}' 를 찾지 못했습니다.");

        List<DriveFileInstallService.DriveEntry> rootEntries;
        try { rootEntries = await drive.ListFolderAsync(RootFolderId, ct); }
        catch (Exception ex) { return (null, $"구글 드라이브 지도 폴더를 읽지 못했습니다. {ex.Message}"); }

        // The Max combo gives the prefix "enNavi 5.0_3D_".
        var mapPrefix = $"enNavi {combo.Version}_{(combo.Is3D ? "3D" : "2D")}_";
        // Files containing "QM3" anywhere in the name are skipped even if they carry the prefix.
        var map = rootEntries.FirstOrDefault(e =>
            !e.IsFolder
            && e.Name.StartsWith(mapPrefix, StringComparison.OrdinalIgnoreCase)
            && !e.Name.Contains("QM3", StringComparison.OrdinalIgnoreCase));
        if (map is null)
            return (null, $"지도 파일 '{mapPrefix}...' 를 찾지 못했습니다.");

        // ModelName keeps the raw input, not the normalized key. An empty error string marks
        // success.
        return (new Plan(memoryCell, combo.Is3D, combo.Version,
                         app.Name, app.Id, map.Name, map.Id), "");
    }

    public sealed record Plan(
        string ModelName,
        bool   Is3D,
        string Version,
        string AppFileName,
        string AppFileId,
        string MapFileName,
        string MapFileId);
}
