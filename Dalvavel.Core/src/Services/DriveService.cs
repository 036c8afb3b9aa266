using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

/// <summary>
/// 이동식 드라이브 목록·뒷받침(USB/물리 디스크) 판정, 포맷(format.com)과 전체 용량 되살리기(diskpart),
/// WMI 로 디스크 찾기. 윈도우 전용 호출은 실패하면 예외를 그대로 흘리거나 false 를 준다.
/// </summary>
public class DriveService
{
    /// <summary>포맷이 왜 실패했나 — 잠금 스위치(읽기 전용)인지, 카드가 쓰기를 막는지.</summary>
    public enum FormatFailKind { Other, Readonly, WriteBlocked }

    /// <summary>카드로 쓰기엔 너무 작은 매체(부팅 USB 열쇠 등).</summary>
    const long MinCardBytes = 256L * 1024 * 1024;

    public static volatile bool IsFormatting;
    public static DateTime LastFormatEndUtc = DateTime.MinValue;
    public static FormatFailKind LastFailKind;
    public static string LastFailSerial = "";
    public static string LastFailText = "";
    /// <summary>목록을 읽는 중(느린 리더기의 IsReady 를 기다리는 중).</summary>
    public static volatile bool AnyReadingNow;

    /// <summary>처음 목록에서 늦어 빠졌던 드라이브가 뒤늦게 읽혔을 때.</summary>
    public static event Action<DriveInfoModel>? LateArrived;

    public sealed class PhysicalDisk
    {
        public int Index;
        public long SizeBytes;
        public string Model = "";
    }

    /// <summary>맵토리가 카드로 쓸 수 있는 이동식 드라이브인가(준비됨·너무 작지 않음·느린 카드 표식 없음).</summary>
    public static bool IsUsableRemovable(DriveInfo d)
    {
        try
        {
            if (d.DriveType != DriveType.Removable) return false;
            if (SlowMediaGuard.IsSuspect(char.ToUpperInvariant(d.Name[0]))) return false;
            return d.IsReady && !IsTooSmallForCard(d);
        }
        catch { return false; }
    }

    public static bool IsTooSmallForCard(DriveInfo d)
    {
        try { return d.TotalSize > 0 && d.TotalSize < MinCardBytes; }
        catch { return false; }
    }

    public List<DriveInfoModel> GetRemovableDrives()
    {
        var list = new List<DriveInfoModel>();
        AnyReadingNow = true;
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                var sw = Stopwatch.StartNew();
                if (!IsUsableRemovable(d))
                {
                    // 늦게 읽히는 드라이브는 뒤에서 한 번 더 보고 알린다
                    if (d.DriveType == DriveType.Removable && sw.ElapsedMilliseconds > 2000) WatchLate(d.Name);
                    continue;
                }
                list.Add(ToModel(d));
            }
        }
        catch { }
        finally { AnyReadingNow = false; }
        return list;
    }

    static void WatchLate(string name) => Task.Run(async () =>
    {
        for (int i = 0; i < 15; i++)
        {
            await Task.Delay(2000);
            try
            {
                var d = new DriveInfo(name);
                if (IsUsableRemovable(d)) { LateArrived?.Invoke(ToModel(d)); return; }
            }
            catch { }
        }
    });

    static DriveInfoModel ToModel(DriveInfo d) => new()
    {
        DriveLetter = d.Name,
        VolumeLabel = d.VolumeLabel ?? "",
        FileSystem = d.DriveFormat ?? "",
        TotalSizeBytes = d.TotalSize,
        FreeSizeBytes = d.AvailableFreeSpace,
        IsRemovable = true,
        IsReady = true,
        PhysicalDevice = GetPhysicalDiskOf(d.Name) is { } pd ? @"\\.\PHYSICALDRIVE" + pd.Index : "",
    };

    /// <summary>준비된 고정 디스크들.</summary>
    public static List<DriveInfo> LocalFixedDrives()
    {
        var list = new List<DriveInfo>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
                try { if (d.DriveType == DriveType.Fixed && d.IsReady) list.Add(d); } catch { }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// 드라이브를 받치는 장치 — Usb(USB 저장 장치), Physical(내장 디스크), Local(고정 디스크), Virtual, NoDevice.
    /// model 은 장치 이름(없으면 "").
    /// </summary>
    public static DriveBacking GetBacking(string name, out string model)
    {
        model = "";
        try
        {
            var d = new DriveInfo(name);
            if (d.DriveType == DriveType.NoRootDirectory) return DriveBacking.NoDevice;
            using var part = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{name.Substring(0, 1).ToUpperInvariant()}:'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (ManagementObject p in part.Get())
            {
                using var disks = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{p["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                foreach (ManagementObject disk in disks.Get())
                {
                    model = Convert.ToString(disk["Model"]) ?? "";
                    string bus = Convert.ToString(disk["InterfaceType"]) ?? "";
                    if (bus.Equals("USB", StringComparison.OrdinalIgnoreCase) || d.DriveType == DriveType.Removable) return DriveBacking.Usb;
                    return d.DriveType == DriveType.Fixed ? DriveBacking.Local : DriveBacking.Physical;
                }
            }
            // 파티션이 없는 글자 = 가상 드라이브(subst, 마운트 이미지 등)
            return DriveBacking.Virtual;
        }
        catch { return DriveBacking.Unknown; }
    }

    /// <summary>드라이브가 놓인 물리 디스크(번호·크기). 못 찾으면 null.</summary>
    public static PhysicalDisk? GetPhysicalDiskOf(string name)
    {
        try
        {
            string letter = name.Substring(0, 1).ToUpperInvariant();
            using var part = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{letter}:'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (ManagementObject p in part.Get())
            {
                using var disks = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{p["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                foreach (ManagementObject disk in disks.Get())
                    return new PhysicalDisk
                    {
                        Index = Convert.ToInt32(disk["Index"]),
                        SizeBytes = Convert.ToInt64(disk["Size"] ?? 0L),
                        Model = Convert.ToString(disk["Model"]) ?? "",
                    };
            }
        }
        catch { }
        return null;
    }

    /// <summary>디스크의 파티션 구성 한 줄 — 예 "E: 29.7GB FAT32 · 글자없음 1.0GB". 못 읽으면 "".</summary>
    public static string DescribePartitionsOnDisk(int index)
    {
        var parts = new List<string>();
        try
        {
            using var ps = new ManagementObjectSearcher($"SELECT DeviceID, Size FROM Win32_DiskPartition WHERE DiskIndex={index}");
            foreach (ManagementObject p in ps.Get())
            {
                string gb = (Convert.ToInt64(p["Size"] ?? 0L) / 1073741824.0).ToString("0.0") + "GB";
                string letter = "";
                using var ld = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{p["DeviceID"]}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
                foreach (ManagementObject l in ld.Get())
                    letter = Convert.ToString(l["DeviceID"]) + " " + Convert.ToString(l["FileSystem"]);
                parts.Add(letter.Length > 0 ? letter + " " + gb : "글자없음 " + gb);
            }
        }
        catch { }
        return string.Join(" · ", parts);
    }

    /// <summary>디스크 구매 의뢰용 설명 — 모델·크기·연결. 못 읽으면 "".</summary>
    public static string DescribeDiskOf(string root)
    {
        var d = GetPhysicalDiskOf(root);
        if (d == null) return "";
        GetBacking(root, out string model);
        return $"{(d.Model.Length > 0 ? d.Model : model)} · {d.SizeBytes / 1e9:0}GB · 디스크 {d.Index}";
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetVolumeInformation(string root, StringBuilder? name, int nameSize, out uint serial, out uint maxComp, out uint flags, StringBuilder? fs, int fsSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteVolumeMountPoint(string mountPoint);

    /// <summary>글자는 붙어 있는데 안에 매체가 없다고 확실한가(리더기만 남음 — ERROR_NOT_READY).</summary>
    public static bool MediaAbsentSure(char letter)
    {
        bool ok = GetVolumeInformation(letter + ":\\", null, 0, out _, out _, out _, null, 0);
        return !ok && Marshal.GetLastWin32Error() == 21;
    }

    /// <summary>빈 리더기의 글자를 내린다. 0 = 내림, 그 밖은 윈도우 오류 번호.</summary>
    public static int DismountEmptyVolume(char letter) =>
        DeleteVolumeMountPoint(letter + ":\\") ? 0 : Marshal.GetLastWin32Error();

    /// <summary>format.com 으로 빠른 포맷. 성공하면 true, 실패하면 LastFail… 에 까닭을 남긴다.</summary>
    public bool FormatDrive(string letter, Action<string> log, Action<string>? onStage, Action<int>? onPercent, string fs)
    {
        string l = letter.Substring(0, 1).ToUpperInvariant();
        IsFormatting = true;
        try
        {
            onStage?.Invoke("포맷 중");
            LastFailSerial = CardBackupService.ReadVolumeSerial(l + ":\\") ?? "";
            string fsArg = fs.Equals("FAT32", StringComparison.OrdinalIgnoreCase) && new DriveInfo(l + ":\\").TotalSize > 32L * 1024 * 1024 * 1024
                ? "FAT32 /A:32K" : fs;
            var (code, output) = Run("format.com", $"{l}: /FS:{fsArg} /Q /V:DALVAVEL /X /Y", onPercent);
            if (code == 0) { log($"[포맷] {l}: {fs} 포맷을 마쳤습니다."); onPercent?.Invoke(100); return true; }
            NoteFail(output);
            log($"[포맷 실패] {l}: {LastFailText}");
            return false;
        }
        catch (Exception ex)
        {
            NoteFail(ex.Message);
            log($"[포맷 실패] {l}: {ex.Message}");
            return false;
        }
        finally
        {
            IsFormatting = false;
            LastFormatEndUtc = DateTime.UtcNow;
        }
    }

    /// <summary>diskpart 로 디스크를 비우고 한 파티션(exFAT)으로 다시 만든다 — 숨은 영역을 되살린다.</summary>
    public bool RestoreFullCapacityFormat(string a0, Action<string> log, Action<string> onStage, Action<int> onPercent)
    {
        string l = a0.Substring(0, 1).ToUpperInvariant();
        var disk = GetPhysicalDiskOf(l);
        if (disk == null) { log($"[전체 용량] {l}: 디스크를 찾지 못했습니다."); return false; }
        IsFormatting = true;
        string script = Path.Combine(Path.GetTempPath(), "dalvavel_restore.txt");
        try
        {
            onStage("디스크 비우는 중");
            LastFailSerial = CardBackupService.ReadVolumeSerial(l + ":\\") ?? "";
            File.WriteAllText(script, $"select disk {disk.Index}\r\nattributes disk clear readonly\r\nclean\r\ncreate partition primary\r\nformat fs=exfat quick label=DALVAVEL\r\nassign letter={l}\r\n", Encoding.ASCII);
            onPercent(10);
            var (code, output) = Run("diskpart.exe", "/s \"" + script + "\"", null);
            onPercent(100);
            if (code == 0 && output.IndexOf("DiskPart", StringComparison.OrdinalIgnoreCase) >= 0 && !output.Contains("오류") && !output.Contains("Error"))
            {
                log($"[전체 용량] {l}: 디스크 {disk.Index} 를 한 파티션으로 되살렸습니다.");
                return true;
            }
            NoteFail(output);
            log($"[전체 용량 실패] {l}: {LastFailText}");
            return false;
        }
        catch (Exception ex)
        {
            NoteFail(ex.Message);
            log($"[전체 용량 실패] {l}: {ex.Message}");
            return false;
        }
        finally
        {
            try { File.Delete(script); } catch { }
            IsFormatting = false;
            LastFormatEndUtc = DateTime.UtcNow;
        }
    }

    // 출력 글로 실패 갈래를 나눈다 — 쓰기 금지(잠금 스위치) / 쓰기 막힘(매체 오류)
    static void NoteFail(string output)
    {
        string t = output ?? "";
        LastFailText = t.Split('\n').Select(x => x.Trim()).LastOrDefault(x => x.Length > 0) ?? "";
        LastFailKind = t.IndexOf("write protect", StringComparison.OrdinalIgnoreCase) >= 0 || t.Contains("쓰기 금지") || t.Contains("읽기 전용")
            ? FormatFailKind.Readonly
            : t.IndexOf("I/O", StringComparison.OrdinalIgnoreCase) >= 0 || t.Contains("입/출력") || t.Contains("장치가 준비되지")
                ? FormatFailKind.WriteBlocked
                : FormatFailKind.Other;
    }

    static (int code, string output) Run(string exe, string args, Action<int>? onPercent)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
        };
        using var p = Process.Start(psi)!;
        var sb = new StringBuilder();
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            sb.AppendLine(e.Data);
            // format.com 은 "NN 퍼센트 완료" / "NN percent completed" 를 낸다
            var m = System.Text.RegularExpressions.Regex.Match(e.Data, @"(\d{1,3})\s*(%|퍼센트|percent)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success) onPercent?.Invoke(Math.Min(99, int.Parse(m.Groups[1].Value)));
        };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) sb.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        p.StandardInput.WriteLine();
        p.WaitForExit(10 * 60 * 1000);
        return (p.HasExited ? p.ExitCode : -1, sb.ToString());
    }
}
