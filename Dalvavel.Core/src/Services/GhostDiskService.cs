/*
 * Finds small disks that Windows has attached with no partitions and no logical volumes, and takes
 * them offline without writing to them. Look walks Win32_DiskDrive and drops disk 0, disks already
 * offline, partitioned disks, disks over MaxBytes and disks with a volume. It sorts the rest into
 * removable and non-removable lists and records each one's first-seen time in a static dictionary
 * shared with HasSettled. Offline first tries MSFT_Disk.Offline through Storage WMI. If that
 * fails, it rechecks the disk through Win32_DiskDrive and then runs a diskpart script. Attempt
 * stamps are files under common application data, so the 24-hour cooldown outlasts the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;

namespace Dalvavel.Core.Services
{
    // 유령 디스크 - 칸도 드라이브 문자도 없이 윈도에 붙어 있는 작은 디스크.
    //
    // 안전 원칙:
    //   · 파일시스템·드라이브 문자가 하나도 없을 때만. 하나라도 있으면 쓰는 디스크.
    //   · 새 바이트를 한 장도 쓰지 않는다. 오프라인은 윈도 안에서의 설정일 뿐.
    //
    // 오프라인에는 두 경로가 있다:
    //   1) 저장소WMI Offline() - 디스크를 다시 열지 않는다.
    //      · diskpart 는 유령 디스크를 열려다 멈추는 경우가 있어 가장 우선한다.
    //   2) diskpart - 1)이 안 될 때의 대비. 직전에 본 그 디스크 번호만 건드린다.
    public static class GhostDiskService
    {
        // 이 크기보다 크면 유령 디스크로 간주하지 않는다.
        public const long MaxBytes = 16L * 1024 * 1024 * 1024;

        #region 기본

        /// <summary>
        /// Sl is a single backslash. Bs2 doubles it, both to build \\.\ device and namespace paths
        /// and to escape backslashes inside WQL string literals.
        /// </summary>
        static readonly char Sl = '\\';
        static string Bs2 { get { return new string(Sl, 2); } }

        /// <summary>
        /// Keeps the last n characters and trims them, so the result can be shorter than n. Tail("
        /// abc def", 3) gives "def", and a string of n characters or fewer is only trimmed.
        /// </summary>
        static string Tail(string s, int n) { return s.Length > n ? s.Substring(s.Length - n).Trim() : s.Trim(); }

        /// <summary>
        /// Snapshot of one Win32_DiskDrive row taken by Look. Later checks compare the live disk
        /// against Index, Pnp and Bytes.
        /// </summary>
        public sealed class Ghost
        {
            public int Index;
            public long Bytes;
            public string Model = "";
            public string Pnp = "";
            public string Interface = "";
            public string Media = "";
            public bool Removable;
            /// <summary>
            /// Binary gigabytes: 17179869184 bytes gives 16.0.
            /// </summary>
            public double Gb { get { return Bytes / (1024.0 * 1024 * 1024); } }
            /// <summary>
            /// Index 3, 1073741824 bytes and model "X" give "디스크 3(1.0GB X)". An empty model drops
            /// the trailing space and name.
            /// </summary>
            public override string ToString() { return "디스크 " + Index + "(" + Gb.ToString("0.0") + "GB" + (Model.Length > 0 ? " " + Model : "") + ")"; }
        }

        public sealed class Scan
        {
            public List<Ghost> Ghosts = new List<Ghost>();
            public List<Ghost> Removables = new List<Ghost>();        // USB·이동식 장치
            public List<string> CdNames = new List<string>();        // 광학 드라이브 이름
            /// <summary>
            /// Counters reflect filter order in Look. SkippedOffline is counted before the
            /// partition check, while SkippedBig counts only partitionless disks over MaxBytes.
            /// SkippedRemovable always equals Removables.Count.
            /// </summary>
            public int SkippedRemovable, SkippedOffline, SkippedBig;
        }
        #endregion

        /// <summary>
        /// Compared in TriedRecently against the stamp file's last write time.
        /// </summary>
        public const int CooldownHours = 24;

        #region 지연시간 측정

        // 처음 본 시각을 기억해 두고, Settled 가 지나야 손댄다.
        public static readonly TimeSpan Settled = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Keyed by PNP device id, or by "#index:bytes" when the id is empty. Entries are only ever
        /// added, so a disk's first-seen time stays fixed across repeated scans.
        /// </summary>
        static readonly Dictionary<string, DateTime> _firstSeen = new Dictionary<string, DateTime>();
        static readonly object _seenLock = new object();

        /// <summary>
        /// Stores the time only on the first sighting, so later scans cannot restart the Settled
        /// wait.
        /// </summary>
        static void SawIt(Ghost g)
        {
            // This key formula must match HasSettled's exactly, or a disk would never be found as
            // settled.
            string k = g.Pnp.Length > 0 ? g.Pnp : ("#" + g.Index + ":" + g.Bytes);
            lock (_seenLock)
            {
                if (!_firstSeen.ContainsKey(k)) _firstSeen[k] = DateTime.UtcNow;
            }
        }

        // 이것보다 이르면 아직 건드리지 않는다.
        public static bool HasSettled(Ghost g)
        {
            // A disk that never went through Look has no entry, so it reports as not settled.
            string k = g.Pnp.Length > 0 ? g.Pnp : ("#" + g.Index + ":" + g.Bytes);
            DateTime t;
            lock (_seenLock)
            {
                // First seen at 10:00:00 gives false at 10:00:59 and true from 10:01:00 on. UTC
                // keeps clock-zone changes out of the difference.
                return _firstSeen.TryGetValue(k, out t) && (DateTime.UtcNow - t) >= Settled;
            }
        }

        #endregion
        
     
        #region 찾기

        /// <summary>
        /// Runs two independent WMI enumerations, disks and then optical drives. Each is wrapped so
        /// a failure in one leaves the other's results intact.
        /// </summary>
        public static Scan Look()
        {
            Scan sc = new Scan();

            // 오프라인인 디스크는 유령이 아니다.
            HashSet<int> offline = OfflineDiskNumbers();

            // A failing query or enumeration ends disk collection silently, and Look returns
            // whatever was gathered up to that point.
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT Index, DeviceID, PNPDeviceID, Model, Size, Partitions, InterfaceType, MediaType FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject d in s.Get())
                    {
                        try
                        {
                            int idx = ToInt(d["Index"], -1);
                            // Excludes disk 0 and rows whose Index could not be read, which ToInt
                            // turns into -1.
                            if (idx <= 0) continue;

                            // offline is null when Storage WMI could not be queried. In that case
                            // no disk is skipped on this ground.
                            if (offline != null && offline.Contains(idx)) { sc.SkippedOffline++; continue; }
                            // Default 1 means a missing or unreadable partition count is treated
                            // as a disk in use.
                            if (ToInt(d["Partitions"], 1) != 0) continue;          // 칸이 하나라도 보이면 쓰는 디스크
                            long size = ToLong(d["Size"]);
                            if (size <= 0) continue;

                            string media = d["MediaType"] as string ?? "";
                            string iface = d["InterfaceType"] as string ?? "";
                            // A disk is removable if MediaType contains "Removable" or
                            // InterfaceType is USB. Removable disks still pass the remaining
                            // filters before being listed separately.
                            bool removable = media.IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0
                                          || iface.Equals("USB", StringComparison.OrdinalIgnoreCase);

                            // The size check comes before HasVolume, so oversized disks never
                            // trigger the association queries.
                            if (size > MaxBytes) { sc.SkippedBig++; continue; }
                            // This is a second check beyond Partitions = 0: any logical disk
                            // reachable through a partition excludes the disk.
                            if (HasVolume(d["DeviceID"] as string ?? "")) continue;

                            Ghost g = new Ghost
                            {
                                Index = idx,
                                Model = (d["Model"] as string ?? "").Trim(),
                                Pnp = d["PNPDeviceID"] as string ?? "",
                                Bytes = size,
                                Interface = iface,
                                Media = media,
                                Removable = removable
                            };
                            // Removable disks are recorded too, so their settle clock runs as
                            // well.
                            SawIt(g);

                            if (removable)
                            {
                                sc.SkippedRemovable++;
                                sc.Removables.Add(g);
                            }
                            else sc.Ghosts.Add(g);
                        }
                        finally { d.Dispose(); }
                    }
                }
            }
            catch { }

            // 광학 드라이브 이름도 모은다.
            try
            {
                // Only Caption is read, and empty captions are skipped.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Caption, Drive FROM Win32_CDROMDrive"))
                {
                    foreach (ManagementObject c in s.Get())
                    {
                        try
                        {
                            string cap = (c["Caption"] as string ?? "").Trim();
                            if (cap.Length > 0) sc.CdNames.Add(cap);
                        }
                        finally { c.Dispose(); }
                    }
                }
            }
            catch { }

            return sc;
        }
        
        #endregion

        #region 설정된 디스크인지 찾기
        /// <summary>
        /// Walks from disk to partitions to logical disks and returns true at the first logical
        /// disk found.
        /// </summary>
        static bool HasVolume(string diskDeviceId)
        {
            if (string.IsNullOrEmpty(diskDeviceId)) return false;
            // WQL string literals need backslashes doubled, so \\.\PHYSICALDRIVE2 becomes
            // \\\\.\\PHYSICALDRIVE2 inside the quotes.
            string did = diskDeviceId.Replace("\\", Bs2);
            try
            {
                using (ManagementObjectSearcher ps = new ManagementObjectSearcher(
                    "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + did + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                {
                    foreach (ManagementObject p in ps.Get())
                    {
                        try
                        {
                            string pid = (p["DeviceID"] as string ?? "").Replace("\\", Bs2);
                            if (pid.Length == 0) continue;
                            using (ManagementObjectSearcher ls = new ManagementObjectSearcher(
                                "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + pid + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                            {
                                // Only existence matters here. The first result is disposed and
                                // the search stops.
                                var any = ls.Get().Cast<ManagementObject>().FirstOrDefault();
                                if (any != null) { any.Dispose(); return true; }
                            }
                        }
                        finally { p.Dispose(); }
                    }
                }
            }
            catch { }
            // A failed query also lands here, so a disk is not excluded on that ground.
            return false;
        }

        #endregion

        #region 반응하는지 체크

        /// <summary>
        /// Opens \\.\PhysicalDriveN read-only and reads the first 512 bytes on a thread-pool task.
        /// The result says only whether that task finished within timeoutMs, not whether the read
        /// succeeded.
        /// </summary>
        public static bool Responds(Ghost g, int timeoutMs, out double seconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Index 4 gives \\.\PhysicalDrive4.
            string path = Bs2 + "." + Sl + "PhysicalDrive" + g.Index;
            // Wait returns false when the timeout passes. That does not cancel the task, which may
            // stay blocked in the background.
            bool ok = Task.Run(() =>
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 512))
                    {
                        var buf = new byte[512];
                        fs.Read(buf, 0, buf.Length);
                        return true;
                    }
                }
                catch { return true; }   // 실패 자체는 매달림과 무관하다
            }).Wait(timeoutMs);
            sw.Stop();
            // On a hang this is about timeoutMs/1000, because the stopwatch covers the whole wait.
            seconds = sw.Elapsed.TotalSeconds;
            return ok;
        }
        #endregion

        // 모델명이 링크 케이블 계열로 보이는지.
        public static bool LooksLikeLinkCable(string name)
        {
            // Null, empty or whitespace-only names never match.
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Spaces are removed and letters uppercased before matching, so "Smart KM Link"
            // contains "SMARTKM".
            string t = name.Replace(" ", "").ToUpperInvariant();
            return t.Contains("KMLINK") || t.Contains("SMARTKM") || t.Contains("SMARTLINK") || t.Contains("KMSWITCH")
                || t.Contains("DATALINK") || t.Contains("LINKCABLE") || t.Contains("EASYLINK") || t.Contains("GOLINK")
                || t.Contains("PCLINK") || t.Contains("VIRTUALLINK");
        }

        #region 오프라인
        
        // 대비 경로로 가기 전, 그 디스크가 맞는지 다시 확인한다.
        public static bool Offline(Ghost g, out string why)
        {
            // 1) 저장소WMI - 디스크를 다시 열지 않는다
            string wmiWhy;
            // "Already offline" also comes back as success from Storage WMI and skips the
            // fallback.
            if (OfflineByStorageWmi(g, out wmiWhy)) { why = wmiWhy; return true; }

            // 2) 대비 경로
            string preflight, dpWhy;
            // StillSameDisk uses Win32_DiskDrive rather than Storage WMI, so it still works when
            // the Storage namespace could not be reached.
            if (!StillSameDisk(g, out preflight))
            {
                why = "손대지 않았습니다 - " + preflight + (wmiWhy.Length > 0 ? " (저장소WMI: " + wmiWhy + ")" : "");
                return false;
            }
            bool ok = OfflineByDiskpart(g, out dpWhy);
            // The reason chains both paths, as in "저장소WMI 못 씀(...) → <diskpart output tail>".
            why = (wmiWhy.Length > 0 ? wmiWhy + " → " : "") + dpWhy;
            return ok;
        }      
        #endregion

        #region 저장소 매니저
        /// <summary>
        /// Gives \\.\root\Microsoft\Windows\Storage, the namespace that holds MSFT_Disk.
        /// </summary>
        static string StorageNs { get { return Bs2 + "." + Sl + "root" + Sl + "Microsoft" + Sl + "Windows" + Sl + "Storage"; } }

        // (1) 저장소WMI 로 오프라인.
        static bool OfflineByStorageWmi(Ghost g, out string why)
        {
            // why stays empty only if no branch below assigns it. Offline relies on it being
            // non-null.
            why = "";
            try
            {
                ManagementScope scope = new ManagementScope(StorageNs);
                scope.Connect();

                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, new ObjectQuery(
                    "SELECT * FROM MSFT_Disk WHERE Number = " + g.Index)))
                {
                    // Every branch inside returns, so only the first matching row is ever used.
                    foreach (ManagementObject d in s.Get())
                    {
                        using (d)
                        {
                            long size = (long)ToUInt(d["Size"]);
                            // Any style other than 0 means the disk now has a partition table and
                            // is refused.
                            int pstyle = (int)ToUInt(d["PartitionStyle"]);             // 0=초기화 안 됨
                            int nparts = (int)ToUInt(d["NumberOfPartitions"]);
                            bool isBoot = ToBool(d["IsBoot"]), isSys = ToBool(d["IsSystem"]);
                            // This is checked before the guards, so an already-offline disk counts
                            // as success even if its size or layout changed.
                            if (ToBool(d["IsOffline"])) { why = "이미 오프라인이었습니다"; return true; }

                            if (!SameSize(size, g.Bytes))
                            { why = "크기가 달라졌습니다(" + (size / 1024.0 / 1024 / 1024).ToString("0.0") + "GB)"; return false; }
                            if (pstyle != 0) { why = "초기화된 디스크로 바뀌었습니다"; return false; }
                            if (nparts > 0) { why = "칸이 " + nparts + "개 생겼습니다"; return false; }
                            if (isBoot || isSys) { why = "윈도 디스크입니다"; return false; }

                            // Offline is invoked with its default parameters.
                            ManagementBaseObject inP = d.GetMethodParameters("Offline");
                            ManagementBaseObject outP = d.InvokeMethod("Offline", inP, null);
                            try
                            {
                                object rv = outP == null ? null : outP["ReturnValue"];
                                // A missing ReturnValue becomes 1, so an unreadable result is
                                // treated as failure.
                                ulong code = rv == null ? 1 : ToUInt(rv);
                                if (code == 0) { why = "저장소WMI 로 내림"; return true; }
                                why = "저장소WMI Offline() 돌려준 값 " + code;
                                return false;
                            }
                            finally { if (outP != null) outP.Dispose(); }
                        }
                    }
                    // Reached when no MSFT_Disk row has this Number.
                    why = "저장소WMI 에 디스크 " + g.Index + " 가 없습니다";
                    return false;
                }
            }
            catch (Exception ex) { why = "저장소WMI 못 씀(" + Tail(ex.Message, 60) + ")"; return false; }
        }

        // 이미 오프라인인 디스크 번호
        static HashSet<int> OfflineDiskNumbers()
        {
            // Null means "cannot tell", which differs from an empty set meaning "none offline".
            // Look skips nothing when it gets null.
            try
            {
                ManagementScope scope = new ManagementScope(StorageNs);
                scope.Connect();
                HashSet<int> set = new HashSet<int>();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, new ObjectQuery(
                    "SELECT Number, IsOffline FROM MSFT_Disk")))
                {
                    foreach (ManagementObject d in s.Get())
                    {
                        // A missing Number converts to 0. Disk 0 is excluded by Look anyway.
                        using (d) { if (ToBool(d["IsOffline"])) set.Add((int)ToUInt(d["Number"])); }
                    }
                }
                return set;
            }
            catch { return null; }   // null = 모른다
        }

        // 그 번호가 지금 오프라인인지. null = 모른다.
        static bool? IsOfflineNow(int index)
        {
            // Returns the first row's IsOffline. No row or any error falls through to null.
            try
            {
                ManagementScope scope = new ManagementScope(StorageNs);
                scope.Connect();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, new ObjectQuery(
                    "SELECT IsOffline FROM MSFT_Disk WHERE Number = " + index)))
                    foreach (ManagementObject d in s.Get())
                        using (d) return ToBool(d["IsOffline"]);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The limit is 134217728 bytes. 8 GiB against 8 GiB + 100 MiB is the same disk; + 200 MiB
        /// is not.
        /// </summary>
        static bool SameSize(long a, long b) { return Math.Abs(a - b) <= 128L * 1024 * 1024; }   // 128MB 차이까지는 같은 디스크

        /// <summary>
        /// The PNP id is compared only if one was recorded at scan time. An unreadable partition
        /// count defaults to 1 and refuses the disk.
        /// </summary>
        static bool StillSameDisk(Ghost g, out string why)
        {
            why = "";
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT PNPDeviceID, Size, Partitions FROM Win32_DiskDrive WHERE Index = " + g.Index))
                {
                    foreach (ManagementObject d in s.Get())
                    {
                        using (d)
                        {
                            string pnp = d["PNPDeviceID"] as string ?? "";
                            long size = ToLong(d["Size"]);
                            int parts = ToInt(d["Partitions"], 1);

                            if (g.Pnp.Length > 0 && pnp != g.Pnp) { why = "디스크 " + g.Index + " 가 다른 장치로 바뀌었습니다"; return false; }
                            if (!SameSize(size, g.Bytes)) { why = "디스크 " + g.Index + " 의 크기가 달라졌습니다"; return false; }
                            if (parts > 0) { why = "디스크 " + g.Index + " 에 칸이 " + parts + "개 생겼습니다"; return false; }
                            return true;
                        }
                    }
                    // No row for this Index means the disk number no longer exists.
                    why = "디스크 " + g.Index + " 가 사라졌습니다";
                    return false;
                }
            }
            catch (Exception ex) { why = "다시 보기 실패(" + Tail(ex.Message, 60) + ")"; return false; }
        }

        // 2) diskpart - 저장소WMI 가 안 될 때의 대비
        static bool OfflineByDiskpart(Ghost g, out string why)
        {
            why = "";
            // One script file per disk index in the user temp folder. The finally block deletes it
            // whether or not diskpart ran.
            string script = Path.Combine(Path.GetTempPath(), "dalvavel-ghost-" + g.Index + ".txt");
            try
            {
                // Three commands: select the scanned number, take it offline, leave. UTF-8 is
                // written without a byte-order mark.
                File.WriteAllText(script, "select disk " + g.Index + Environment.NewLine + "offline disk" + Environment.NewLine + "exit" + Environment.NewLine,
                                  new UTF8Encoding(false));
                // diskpart is launched by full path from the system directory, and the script path
                // is quoted in case the temp path has spaces.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "diskpart.exe"), "/s " + Quote(script));
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;

                using (Process p = Process.Start(psi))
                {
                    if (p == null) { why = "diskpart 를 띄우지 못했습니다"; return false; }
                    // Reading both pipes asynchronously before waiting keeps diskpart from
                    // blocking on a full, unread output buffer.
                    Task<string> soT = p.StandardOutput.ReadToEndAsync(), seT = p.StandardError.ReadToEndAsync();
                    // Both output streams are read in the background while the wait runs.
                    if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } why = "diskpart 가 30초를 넘겼습니다"; return false; }
                    // Safe to block on these here because the process has exited and its pipes are
                    // closed.
                    string so = soT.Result, se = seT.Result;

                    // Newlines become spaces and runs of spaces collapse to one, so the keyword
                    // search and the 160-character tail see a single line.
                    string text = (so + " " + se).Replace("\r", " ").Replace("\n", " ");
                    while (text.Contains("  ")) text = text.Replace("  ", " ");
                    // why keeps the last 160 characters, where diskpart's result message ends up.
                    why = Tail(text, 160);

                    // 실패로 읽히는 단어. 윈도 한국어 오류 문구는 "오류:" 로 시작한다 - 영문 error 로는 못 잡는다.
                    bool fail = text.IndexOf("오류", StringComparison.Ordinal) >= 0
                             || text.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                             || text.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0
                             || text.IndexOf("없습니다", StringComparison.Ordinal) >= 0   // "지정된 디스크가 없습니다."
                             || p.ExitCode != 0;
                    // Any failure word in either stream, or a nonzero exit code, counts as failure
                    // before the disk is checked.
                    if (fail) return false;

                    // Storage WMI gives the real state where it is available. Text matching is
                    // used only when it cannot answer.
                    bool? nowOffline = IsOfflineNow(g.Index);
                    if (nowOffline == true) return true;                   // 실제로 보고 확인했다
                    if (nowOffline == false)                               // 끝났는데 그대로 = 안 내려간 것
                    {
                        why = "diskpart 는 끝났는데 아직 온라인입니다 · " + why;
                        return false;
                    }

                    // 다시 볼 수 없었다(저장소 모듈 없음)
                    bool looksOffline = text.IndexOf("오프라인", StringComparison.Ordinal) >= 0
                                     || text.IndexOf("offline", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Without a WMI answer, success requires the output to mention offline in
                    // Korean or English.
                    if (!looksOffline) { why = "끊겼는지 확인하지 못했습니다 · " + why; return false; }
                    return true;
                }
            }
            catch (Exception ex) { why = ex.Message; return false; }
            finally { try { if (File.Exists(script)) File.Delete(script); } catch { } }
        }
        #endregion

        #region 반복 측정 방지
        
        /// <summary>
        /// Gives the machine-wide application data folder plus Dalvavel, shared by all users.
        /// </summary>
        static string StampDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvavel"); } }

        /// <summary>
        /// Errors reading the stamp count as "not tried", so the attempt is allowed.
        /// </summary>
        public static bool TriedRecently(Ghost g)
        {
            try
            {
                string p = StampPath(g);
                if (!File.Exists(p)) return false;
                // A stamp written 23 hours ago gives true. At 24 hours or more it gives false.
                return (DateTime.UtcNow - File.GetLastWriteTimeUtc(p)).TotalHours < CooldownHours;
            }
            catch { return false; }
        }

        /// <summary>
        /// The file content is local time text, but only the file's last write time is ever read
        /// back. Failures are ignored.
        /// </summary>
        public static void MarkTried(Ghost g)
        {
            try
            {
                Directory.CreateDirectory(StampDir);
                File.WriteAllText(StampPath(g), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { }
        }

        /// <summary>
        /// The key is the PNP id, or "disk&lt;index&gt;" when it is empty. Non-alphanumeric
        /// characters become underscores and only the last 60 characters are kept.
        /// "USBSTOR\DISK&amp;VEN_X" becomes "ghost-USBSTOR_DISK_VEN_X.try".
        /// </summary>
        static string StampPath(Ghost g)
        {
            StringBuilder sb = new StringBuilder();
            string key = g.Pnp.Length > 0 ? g.Pnp : ("disk" + g.Index);
            foreach (char ch in key) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            string name = sb.ToString();
            if (name.Length > 60) name = name.Substring(name.Length - 60);
            return Path.Combine(StampDir, "ghost-" + name + ".try");
        }

        #endregion

        #region small objs
        
        static string Quote(string s) { return "\"" + s + "\""; }
        /// <summary>
        /// Null or any value that fails conversion gives dflt.
        /// </summary>
        static int ToInt(object o, int dflt) { try { return o == null ? dflt : Convert.ToInt32(o); } catch { return dflt; } }
        /// <summary>
        /// Null or failure gives 0. Callers cast the result to int or long.
        /// </summary>
        static ulong ToUInt(object o) { try { return o == null ? 0ul : Convert.ToUInt64(o); } catch { return 0ul; } }
        /// <summary>
        /// Null or failure gives false.
        /// </summary>
        static bool ToBool(object o) { try { return o != null && Convert.ToBoolean(o); } catch { return false; } }
        /// <summary>
        /// Converts through UInt64, so a negative input fails and gives 0, which Look treats as no
        /// size.
        /// </summary>
        static long ToLong(object o) { try { return (long)(o == null ? 0ul : Convert.ToUInt64(o)); } catch { return 0; } }
        #endregion
    }
}
