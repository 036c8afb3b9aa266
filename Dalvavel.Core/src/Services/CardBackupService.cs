/*
 * Copies a memory card's whole contents to a backup folder on the PC and later copies them back.
 * Decide reads the card's version file and total size, checks an optional callback and returns a
 * Plan; BackupAsync then fills the Plan's DestDir through a temporary ".받는중" folder that is
 * renamed only after every file and the "_백업정보.txt" record are written. List reads those records
 * back newest first, and FindFor matches one to the inserted card by volume serial and then by
 * model. RestoreAsync copies a chosen backup over the card after a space check. Failures are
 * mostly turned into empty values, a false flag or a message string instead of exceptions.
 */
using System.IO;
using System.Management;
using System.Text;

namespace Dalvavel.Core.Services;

/// <summary>
/// 카드의 안내지도를 고치기 전에 카드 내용을 PC의 백업 폴더(_백업)에 떠 둔다.
/// 돌려놓기는 순수한 파일 복사다 — 백업 폴더의 내용을 카드에 그대로 복사한다.
/// </summary>
public sealed class CardBackupService
{
    /// <summary>이보다 작은 카드는 지도가 든 카드로 보지 않는다.</summary>
    const long MinimumWorthBytes = 300L * 1024 * 1024;

    /// <summary>백업 폴더를 둔 드라이브에 남겨 둘 여지.</summary>
    const long KeepFreeBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// 카드의 볼륨 일련번호(WMI Win32_LogicalDisk).
    /// 백업본을 이 카드의 것과 짝짓는 데 쓴다. 읽지 못하면 빈 문자열.
    /// </summary>
    public static string ReadVolumeSerial(string driveRoot)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(driveRoot));
            if (string.IsNullOrEmpty(root)) return "";
            // The WQL filter needs the drive letter without its trailing backslash, for example
            // "E:\" becomes DeviceID='E:'; backslashes and quotes are escaped so the literal stays
            // well formed.
            using var mos = new ManagementObjectSearcher(
                "SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='" +
                root.TrimEnd('\\').Replace("\\", "\\\\").Replace("'", "\\'") + "'");
            // Only the first matching disk is used; if the query returns nothing, control falls
            // through to the empty result.
            foreach (ManagementObject disk in mos.Get())
                return (disk["VolumeSerialNumber"]?.ToString() ?? "").Trim();
        }
        catch { }
        return "";
    }

    /// <summary>
    /// 이 카드를 되돌릴 백업본을 찾는다.
    /// 일련번호가 같은 것을 먼저, 일련번호로 찾지 못했으면 모델명이 같은 폴더 중 가장 나중 것을 고른다.
    /// null = 되돌릴 원본이 없다(만들어진 적이 없거나 이 카드의 것이 아님).
    /// </summary>
    public static BackupInfo? FindFor(string backupRoot, string driveRoot)
    {
        try
        {
            // List returns backups sorted newest first, so each FirstOrDefault below picks the
            // most recent match.
            var all = List(backupRoot);
            if (all.Count == 0) return null;
            string serial = ReadVolumeSerial(driveRoot);
            if (serial.Length > 0)
            {
                // Backups with an empty recorded serial are skipped so that they cannot match an
                // empty reading.
                var bySerial = all.FirstOrDefault(
                    b => b.Serial.Length > 0 && string.Equals(b.Serial, serial, StringComparison.OrdinalIgnoreCase));
                if (bySerial != null) return bySerial;
            }
            // This fallback is reached when the serial is unreadable or no backup carries it; with
            // no readable model either, the result is null.
            var (model, _) = ReadGiniVersion(driveRoot);
            if (model.Length > 0)
                return all.FirstOrDefault(
                    b => b.Model.Length > 0 && string.Equals(b.Model, model, StringComparison.OrdinalIgnoreCase));
        }
        catch { }
        return null;
    }

    /// <summary>
    /// 카드의 지도가 무엇인가 = 모델·지도버전.
    /// GiNi SpeedNavi의 VersionInfo.ver — CP949(한글), '|'로 나뉜 한 줄.
    /// </summary>
    public static (string model, string mapVer) ReadGiniVersion(string driveRoot)
    {
        // The file inside the subfolder is tried first and the root copy second; a missing, empty,
        // short or unreadable candidate moves on to the next one.
        foreach (var candidate in new[]
        {
            Path.Combine(driveRoot, "SpeedNavi_GiNi", "VersionInfo.ver"),
            Path.Combine(driveRoot, "VersionInfo.ver"),
        })
        {
            try
            {
                if (!File.Exists(candidate)) continue;
                // The code-page provider must be registered before GetEncoding(949) works on .NET
                // Core; registering it again on later calls is harmless.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                using var sr = new StreamReader(candidate, Encoding.GetEncoding(949));
                var line = sr.ReadLine();
                if (line == null) continue;
                var f = line.Split('|');
                // At least nine '|' fields are needed because index 8 is read; for a line
                // "a|b|c|M|e|f|g|h|V" the result is model "M" and map version "V|c".
                if (f.Length < 9) continue;
                // [3] = 모델, 지도버전 = [8]|[2].
                return (f[3].Trim(), $"{f[8].Trim()}|{f[2].Trim()}");
            }
            catch { }
        }
        return ("", "");
    }

    /// <summary>카드의 파일 수·크기 합(시스템 볼륨 정보 폴더는 셀 때 뺀다 — 볼 수 없는 곳이다).</summary>
    public static (long bytes, int files) Measure(string driveRoot)
    {
        long bytes = 0;
        int files = 0;
        try
        {
            // Any path containing either system folder name is skipped, so protected folders don't
            // abort the count; a file whose size can't be read is left out of both totals.
            foreach (var f in Directory.EnumerateFiles(driveRoot, "*", SearchOption.AllDirectories))
            {
                if (f.IndexOf("System Volume Information", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (f.IndexOf("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                try { bytes += new FileInfo(f).Length; files++; } catch { }
            }
        }
        catch { }
        return (bytes, files);
    }

    /// <summary>
    /// Needed tells whether to back up; DestDir is empty whenever Needed is false, and BackupAsync
    /// refuses to run in that case.
    /// </summary>
    public record Plan(bool Needed, string Reason, string Model, string MapVer, long Bytes, int Files, string DestDir);

    /// <summary>
    /// 이 카드를 백업해야 하는가.
    /// 카드가 읽히지 않거나 지도가 들어 있지 않을 만큼 작으면 하지 않는다.
    /// 카드에 적힌 모델·지도버전을 본사가 이미 갖고 있으면(weAlreadyHave) 건너뛴다.
    /// </summary>
    public static Plan Decide(string driveRoot, string backupRoot, Func<string, string, bool>? weAlreadyHave)
    {
        try
        {
            if (!Directory.Exists(driveRoot))
                return new Plan(false, "카드를 읽을 수 없습니다", "", "", 0, 0, "");

            // The card is measured even when the model is unknown, because the size threshold
            // below applies to every card.
            var (model, mapver) = ReadGiniVersion(driveRoot);
            var (bytes, files) = Measure(driveRoot);

            // 지도가 들어 있지 않은 카드.
            if (bytes < MinimumWorthBytes)
                return new Plan(false, "카드가 비어 있거나 지도가 들어 있지 않습니다", model, mapver, bytes, files, "");

            // Skipping needs a known model, a known map version and a callback that says yes; if
            // any of these is missing, the card is backed up.
            if (model.Length > 0 && mapver.Length > 0 && weAlreadyHave != null
                && weAlreadyHave(model, mapver))
            {
                return new Plan(false, "같은 지도를 본사가 갖고 있어 되돌릴 수 있습니다", model, mapver, bytes, files, "");
            }

            // The reason text is written into the backup's record file, so it tells whether the
            // map was unrecognised or only not held.
            string reason = model.Length > 0
                ? "이 카드의 지도를 본사가 갖고 있지 않습니다"
                : "이 카드가 무슨 지도인지 알 수 없습니다";
            return new Plan(true, reason, model, mapver, bytes, files, MakeDestDir(backupRoot, model));
        }
        catch { return new Plan(false, "확인하지 못했습니다", "", "", 0, 0, ""); }
    }

    static string MakeDestDir(string backupRoot, string model)
    {
        // The name carries the time only to the minute, for example "M_20240101-0930"; a second
        // backup of the same model in that minute gets the same folder, which BackupAsync
        // replaces.
        var name = (model.Length > 0 ? model : "카드") + "_" + DateTime.Now.ToString("yyyyMMdd-HHmm");
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return Path.Combine(backupRoot, name);
    }

    /// <summary>
    /// 백업본이 놓일 폴더.
    /// 지도 폴더가 비어 있으면 C:\DALVAVEL 아래에.
    /// </summary>
    public static string BackupRootFor(string downloadDir)
    {
        // A blank or whitespace-only map folder setting falls back to the fixed default root.
        var root = string.IsNullOrWhiteSpace(downloadDir) ? @"C:\DALVAVEL" : downloadDir;
        return Path.Combine(root, "_백업");
    }

    /// <summary>
    /// 지금 드라이브의 여유가 need + KeepFreeBytes 를 넘어서는가.
    /// false 면 (이유).
    /// </summary>
    public static (bool ok, string reason) CheckRoom(string destDir, long need)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(destDir));
            if (string.IsNullOrEmpty(root)) return (true, "");
            var d = new DriveInfo(root);
            if (!d.IsReady) return (true, "");
            long free = d.AvailableFreeSpace;
            // The 2 GB margin is added on top of the need, so backing up 3 GB requires at least 5
            // GB free; an unknown root, a drive that isn't ready or any exception lets the backup
            // proceed.
            if (free >= need + KeepFreeBytes) return (true, "");
            return (false,
                $"{root} 남은 공간이 모자랍니다.\n" +
                $"필요 {Mb(need)}  ·  남음 {Mb(free)}\n\n" +
                "공간을 비우시거나, 환경설정에서 다른 드라이브를 지도 폴더로 잡아 주세요.");
        }
        catch { return (true, ""); }   // 드라이브 종류 판정 불능 → 막지 않는다
    }

    /// <summary>
    /// Below 1 GiB the size is shown in whole MB (300 MiB gives "300MB"); from 1 GiB up it is shown
    /// in GB with one decimal (1.5 GiB gives "1.5GB").
    /// </summary>
    static string Mb(long b) => b < 1024L * 1024 * 1024
        ? $"{b / 1024.0 / 1024:N0}MB" : $"{b / 1024.0 / 1024 / 1024:N1}GB";

    public record Progress(long Done, long Total, string File);

    public record BackupInfo(string Dir, string Model, string MapVer, DateTime At, long Bytes, int Files, bool Precious, string Serial);

    /// <summary>
    /// 카드의 내용을 임시 폴더(.받는중)에 그대로 복사하고 _백업정보.txt 를 남긴 뒤,
    /// 다 끝났을 때만 제 이름의 폴더로 옮긴다.
    /// </summary>
    public static async Task<(bool ok, string msg)> BackupAsync(
        string driveRoot, Plan plan, IProgress<Progress>? progress, CancellationToken ct)
    {
        try
        {
            // The outer try catches failures that happen before the temporary folder exists; the
            // inner one also removes that folder.
            if (!plan.Needed || plan.DestDir.Length == 0) return (false, "백업할 것이 없습니다.");

            // 받다가 끊기면 반쪽짜리 폴더가 남는다. 다 받은 뒤에만 제 이름으로 옮긴다.
            var work = plan.DestDir + ".받는중";
            try
            {
                // A temporary folder left by an earlier interrupted run is wiped so stale files
                // are not mixed into this copy.
                if (Directory.Exists(work)) Directory.Delete(work, true);
                Directory.CreateDirectory(work);

                // This strips the drive prefix: for "E:\", "E:" has length 2, so skip is 3 and
                // "E:\Maps\a.dat" becomes "Maps\a.dat".
                int skip = driveRoot.TrimEnd('\\').Length + 1;
                long done = 0;
                foreach (var f in Directory.EnumerateFiles(driveRoot, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    if (f.IndexOf("System Volume Information", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (f.IndexOf("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    var rel = f[skip..];
                    var dst = Path.Combine(work, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    // The token is checked only before the copy starts; a file copy already
                    // running finishes, and cancellation is then seen at the next loop step.
                    await Task.Run(() => File.Copy(f, dst, true), ct);
                    try { done += new FileInfo(dst).Length; } catch { }
                    // Total is the size that Measure found earlier, so Done can differ from it if
                    // the card changed after Decide.
                    progress?.Report(new Progress(done, plan.Bytes, rel));
                }

                // 무엇을·언제 떠왔는지를 폴더 안에 글로 남긴다.
                var info = Path.Combine(work, "_백업정보.txt");
                // Each line is "key: value" because List splits at the first colon; the date value
                // keeps its own "HH:mm" colon, since only the first one splits.
                await File.WriteAllTextAsync(info,
                    $"뜬 때   : {DateTime.Now:yyyy-MM-dd HH:mm}\r\n" +
                    $"카드    : {driveRoot}\r\n" +
                    $"일련번호: {ReadVolumeSerial(driveRoot)}\r\n" +
                    $"모델    : {(plan.Model.Length > 0 ? plan.Model : "(모름)")}\r\n" +
                    $"지도버전: {(plan.MapVer.Length > 0 ? plan.MapVer : "(모름)")}\r\n" +
                    $"크기    : {Mb(plan.Bytes)} · 파일 {plan.Files}개\r\n" +
                    $"사유    : {plan.Reason}\r\n" +
                    "\r\n되돌리려면 이 폴더 안의 내용을 카드에 그대로 복사하면 됩니다.\r\n" +
                    "(맵토리 [메모리 카드 되돌리기] 로도 됩니다)\r\n", new UTF8Encoding(true), ct);

                // An existing folder with the final name is removed first, because Directory.Move
                // fails when the target exists.
                if (Directory.Exists(plan.DestDir)) Directory.Delete(plan.DestDir, true);
                Directory.Move(work, plan.DestDir);
                return (true, $"{Mb(plan.Bytes)} · 파일 {plan.Files}개를 떠 두었습니다.");
            }
            catch (OperationCanceledException)
            {
                TryDelete(work);
                return (false, "백업을 멈췄습니다.");
            }
            catch (Exception ex)
            {
                TryDelete(work);
                return (false, "백업하지 못했습니다: " + ex.Message);
            }
        }
        catch (Exception ex) { return (false, "백업하지 못했습니다: " + ex.Message); }
    }

    static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// 백업 폴더 안의 백업본들 — 나중 것부터. 받는 중인 폴더는 뺀다.
    /// 비어 있거나 읽지 못하면 빈 목록.
    /// </summary>
    public static List<BackupInfo> List(string backupRoot)
    {
        var list = new List<BackupInfo>();
        try
        {
            if (!Directory.Exists(backupRoot)) return list;
            foreach (var d in Directory.EnumerateDirectories(backupRoot))
            {
                // Unfinished or interrupted copies keep the ".받는중" suffix and are never offered as
                // backups.
                if (d.EndsWith(".받는중", StringComparison.Ordinal)) continue;

                string model = "", mapver = "", serial = "";
                // The folder's creation time is used when the record file is missing or its date
                // doesn't parse.
                DateTime at = Directory.GetCreationTime(d);
                try
                {
                    var inf = Path.Combine(d, "_백업정보.txt");
                    if (File.Exists(inf))
                    {
                        foreach (var ln in File.ReadAllLines(inf))
                        {
                            // Only the key's beginning is compared, so the padded labels written
                            // by BackupAsync, such as "모델    ", still match after trimming.
                            var k = ln.IndexOf(':');
                            if (k < 0) continue;
                            var key = ln[..k].Trim();
                            var val = ln[(k + 1)..].Trim();
                            if (key.StartsWith("모델")) model = val;
                            else if (key.StartsWith("지도버전")) mapver = val;
                            else if (key.StartsWith("일련번호")) serial = val;
                            else if (key.StartsWith("뜬 때") && DateTime.TryParse(val, out var t)) at = t;
                        }
                    }
                }
                catch { }

                long bytes = 0;
                int files = 0;
                try
                {
                    foreach (var f in Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                    {
                        bytes += new FileInfo(f).Length;
                        files++;
                    }
                }
                catch { }

                list.Add(new BackupInfo(d, model, mapver, at, bytes, files, true, serial));
            }
        }
        catch (Exception) { }
        // Newest first is what FindFor depends on to choose the latest backup when several share a
        // model or serial.
        return list.OrderByDescending(b => b.At).ToList();
    }

    /// <summary>
    /// 백업 폴더의 내용(_백업정보.txt 는 빼고)을 카드에 그대로 복사해 되돌린다.
    /// 도중에 멈추면 카드는 반쯤만 돌아간 상태다 — 다시 실행하면 마저 채운다.
    /// </summary>
    public static async Task<(bool ok, string msg)> RestoreAsync(
        string backupDir, string driveRoot, IProgress<Progress>? progress, CancellationToken ct)
    {
        try
        {
            if (!Directory.Exists(backupDir)) return (false, "백업 폴더가 없습니다.");
            if (!Directory.Exists(driveRoot)) return (false, "카드를 읽을 수 없습니다.");

            // The record file is excluded from both the copy and the size total, so it never lands
            // on the card.
            var files = Directory.EnumerateFiles(backupDir, "*", SearchOption.AllDirectories)
                .Where(f => !Path.GetFileName(f).Equals("_백업정보.txt", StringComparison.Ordinal))
                .ToList();
            long total = files.Sum(f =>
            {
                try { return new FileInfo(f).Length; } catch { return 0L; }
            });

            var (ok, reason) = CheckRoomOnCard(driveRoot, total);
            if (!ok) return (false, reason);

            // Relative paths are taken from the backup folder the same way BackupAsync takes them
            // from the drive, so each file returns to its original place on the card.
            int skip = backupDir.TrimEnd('\\').Length + 1;
            long done = 0;
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var rel = f[skip..];
                var dst = Path.Combine(driveRoot, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                // Each file overwrites its counterpart on the card, so a run after a cancelled one
                // simply copies every file again.
                await Task.Run(() => File.Copy(f, dst, true), ct);
                try { done += new FileInfo(dst).Length; } catch { }
                progress?.Report(new Progress(done, total, rel));
            }
            return (true, $"{Mb(total)} · 파일 {files.Count}개를 카드에 되돌렸습니다.");
        }
        catch (OperationCanceledException)
        {
            return (false,
                "되돌리기를 멈췄습니다.\n\n" +
                "★ 카드는 지금 반쯤만 돌아간 상태입니다. 이대로 기기에 꽂으면 안 됩니다.\n" +
                "[되돌리기] 를 다시 누르면 마저 채웁니다 (여러 번 눌러도 괜찮습니다).");
        }
        catch (Exception ex) { return (false, "되돌리지 못했습니다: " + ex.Message); }
    }

    static (bool ok, string reason) CheckRoomOnCard(string driveRoot, long need)
    {
        try
        {
            var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(driveRoot))!);
            if (!d.IsReady) return (true, "");
            // Half of the card's total capacity is counted as usable on top of its free space: a 4
            // GB card with 1 GB free accepts up to 3 GB; a drive that isn't ready or any exception
            // lets the restore proceed.
            if (d.AvailableFreeSpace + d.TotalSize / 2 >= need) return (true, "");
            return (false, "카드 공간이 모자랍니다. 필요 " + Mb(need) + " · 남음 " + Mb(d.AvailableFreeSpace));
        }
        catch { return (true, ""); }
    }
}
