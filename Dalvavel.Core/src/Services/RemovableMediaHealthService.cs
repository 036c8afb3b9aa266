using System.IO;
using System.Management;

namespace Dalvavel.Core.Services;

/// <summary>
/// 카드·리더 상태 살피기 — 짧은 사이 연결이 자꾸 끊기거나(DriveDropping),
/// 디스크는 붙었는데 드라이브 글자가 안 붙는(Nonretrievable) 경우를 알린다. 같은 안내는 10분에 한 번.
/// </summary>
public class RemovableMediaHealthService
{
    public enum MediaIssue { None, DriveDropping, Nonretrievable }

    public class HealthReport
    {
        public MediaIssue Issue;
        public string DeviceName = "";
        public string SizeText = "";
        public int DropCount;
        public bool HasPartition;
    }

    /// <summary>이 시간 안에 이만큼 끊기면 접촉 불량으로 본다.</summary>
    static readonly TimeSpan DropWindow = TimeSpan.FromMinutes(5);
    const int DropLimit = 3;

    readonly List<DateTime> _drops = new();
    DateTime _toldAt = DateTime.MinValue;
    readonly object _lock = new();

    /// <summary>드라이브 글자가 사라졌을 때 부른다.</summary>
    public void NoteVolumeGone(char letter)
    {
        lock (_lock)
        {
            _drops.Add(DateTime.UtcNow);
            _drops.RemoveAll(t => DateTime.UtcNow - t > DropWindow);
        }
    }

    /// <summary>알릴 것이 있으면 보고를, 없거나 바쁘면 null.</summary>
    public HealthReport? Evaluate(bool busy)
    {
        if (busy) return null;
        if (DateTime.UtcNow - _toldAt < TimeSpan.FromMinutes(10)) return null;
        int drops;
        lock (_lock)
        {
            _drops.RemoveAll(t => DateTime.UtcNow - t > DropWindow);
            drops = _drops.Count;
        }
        if (drops >= DropLimit)
        {
            _toldAt = DateTime.UtcNow;
            lock (_lock) _drops.Clear();
            return new HealthReport { Issue = MediaIssue.DriveDropping, DropCount = drops };
        }
        var orphan = FindDiskWithoutLetter();
        if (orphan != null) _toldAt = DateTime.UtcNow;
        return orphan;
    }

    // USB 디스크 중 드라이브 글자가 하나도 없는 것(WMI, 윈도우 전용)
    static HealthReport? FindDiskWithoutLetter()
    {
        try
        {
            using var disks = new ManagementObjectSearcher("SELECT DeviceID, Model, Size, Partitions, MediaLoaded FROM Win32_DiskDrive WHERE InterfaceType='USB'");
            foreach (ManagementObject d in disks.Get())
            {
                if (d["MediaLoaded"] is bool loaded && !loaded) continue;
                long size = Convert.ToInt64(d["Size"] ?? 0L);
                if (size <= 0) continue;
                int parts = Convert.ToInt32(d["Partitions"] ?? 0);
                bool hasLetter = false;
                using var ps = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{Convert.ToString(d["DeviceID"])!.Replace("\\", "\\\\")}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                foreach (ManagementObject p in ps.Get())
                {
                    using var ls = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{p["DeviceID"]}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
                    if (ls.Get().Count > 0) { hasLetter = true; break; }
                }
                if (hasLetter) continue;
                return new HealthReport
                {
                    Issue = MediaIssue.Nonretrievable,
                    DeviceName = Convert.ToString(d["Model"]) ?? "",
                    SizeText = (size / 1e9).ToString("0") + "GB",
                    HasPartition = parts > 0,
                };
            }
        }
        catch { }
        return null;
    }
}
