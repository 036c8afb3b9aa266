using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Dalvavel.Core.Services;
using Microsoft.Win32.SafeHandles;

namespace Dalvavel.UI;

/// <summary>
/// 메모리(카드 리더기)가 붙은 USB 자리 재기 — 어떤 속도로 붙었는지(2.0/3.0), 허브를 거치는지,
/// 3.0 리더기가 느린 자리에 꽂혔는지, 그리고 시험 파일을 써서 잰 쓰기 속도.
/// 윈도우의 장치 트리(cfgmgr32)와 USB 허브에 묻는다. 못 물으면 "모름".
/// </summary>
public static class UsbSpeedProbe
{
    /// <summary>
    /// 자리 조언. 부르는 곳마다 같은 조언을 다른 이름으로 부르므로 같은 값에 이름이 여럿이다.
    /// </summary>
    public enum Advice
    {
        None,
        /// <summary>3.0 리더기가 2.0 으로 붙음 — 파란(3.0) 자리로 옮기면 빨라진다.</summary>
        MoveToFasterPort,
        /// <summary>3.0 리더기가 2.0 으로 붙었는데 이 PC 에 3.0 자리가 없다.</summary>
        NoFasterPortHere,
        /// <summary>2.0 으로 붙음(허브를 거치거나 리더기가 3.0 인지 모름) — 다른 자리에 꽂아 본다.</summary>
        TryAnotherPort,
        /// <summary>리더기 자체가 2.0 — 자리를 옮겨도 그대로.</summary>
        ReaderSlow,
        MoveUsb30Port = MoveToFasterPort, Novice = MoveToFasterPort,
        NoUsb30Port = NoFasterPortHere,
        ReaderIsUsb20 = TryAnotherPort, OtherPort = TryAnotherPort,
        ReaderHoldsBack = ReaderSlow, UsbSlow = ReaderSlow,
    }

    /// <summary>한 번 잰 결과. WriteMBps 가 음수면 쓰기 속도를 재지 못했다(까닭은 WriteNote).</summary>
    public sealed class Result
    {
        /// <summary>"USB 3.0" · "USB 3.1" · "USB 2.0" · "USB 1.1" · "USB 1.0" · "USB 아님"(내장 리더기) · "모름".</summary>
        public string Link = "모름";
        /// <summary>장치 이름(디스크 모델).</summary>
        public string Device = "";
        /// <summary>본체 자리와 리더기 사이의 허브 수.</summary>
        public int HubDepth;
        /// <summary>3.0 리더기인데 2.0 으로 붙었다.</summary>
        public bool SuperCapableButSlow;
        /// <summary>허브를 거쳐 2.0 이하로 붙었다.</summary>
        public bool ThroughSlowHub;
        /// <summary>리더기가 3.0 을 하는지 윈도우가 알려 주었다(모르면 리더기 탓으로 단정하지 않는다).</summary>
        internal bool CapableKnown;
        public double WriteMBps = -1;
        public string WriteNote = "";
    }

    /// <summary>이 PC 본체의 USB 자리 수. Known 이 false 면 세지 못했다.</summary>
    public sealed class Survey
    {
        public bool Known;
        /// <summary>3.0 을 하는 자리.</summary>
        public int Super;
        /// <summary>모든 자리.</summary>
        public int Total;
    }

    static bool SlowLink(string link) => link.StartsWith("USB 2") || link.StartsWith("USB 1");

    /// <summary>자리 조언 — 2.0 이하로 붙었을 때만 말한다.</summary>
    public static Advice ReaderAdvice(Result? r, Survey? ports)
    {
        if (r == null || !SlowLink(r.Link)) return Advice.None;
        if (r.SuperCapableButSlow)
            return ports != null && ports.Known && ports.Super == 0 ? Advice.NoFasterPortHere : Advice.MoveToFasterPort;
        if (r.ThroughSlowHub || !r.CapableKnown) return Advice.TryAnotherPort;
        return Advice.ReaderSlow;
    }

    /// <summary>느린 메모리인가 — USB 1 로 붙었거나 쓰기가 느린 카드 기준 아래.</summary>
    public static bool LooksSlow(Result r)
        => r != null && (r.Link.StartsWith("USB 1") || (r.WriteMBps >= 0 && r.WriteMBps < DriveFileInstallService.SlowCardMBps));

    /// <summary>리더기 꼬리표 — 장치 이름, 없으면 연결 종류.</summary>
    public static string ReaderTag(Result r) => r == null ? "" : r.Device.Length > 0 ? r.Device : r.Link;

    /// <summary>한 줄 설명(기록용). "느린 포트"·"허브" 는 가게 보고서가 세는 말이다.</summary>
    public static string Describe(Result? r)
    {
        if (r == null) return "잰 것 없음";
        var parts = new List<string> { r.Link };
        parts.Add(r.WriteMBps >= 0 ? $"쓰기 {r.WriteMBps:0.0}MB/s" : "쓰기 못 잼");
        if (r.WriteNote.Length > 0) parts.Add(r.WriteNote);
        if (r.SuperCapableButSlow) parts.Add("3.0 리더기가 느린 포트");
        if (r.ThroughSlowHub) parts.Add($"허브 {r.HubDepth}단");
        if (r.Device.Length > 0) parts.Add(r.Device);
        return string.Join(" · ", parts);
    }

    // ------------------------------------------------------------ 연결 재기

    /// <summary>드라이브 글자의 USB 연결을 읽는다(쓰기는 하지 않는다).</summary>
    public static Result LinkFor(char letter)
    {
        var r = new Result();
        try
        {
            var (pnp, model) = DiskOf(char.ToUpperInvariant(letter));
            r.Device = (model ?? "").Trim();
            if (string.IsNullOrEmpty(pnp) || CM_Locate_DevNodeW(out int node, pnp, 0) != 0) return r;

            // 위로 올라가며 리더기(USB\VID_…, 묶음 장치의 &MI_ 조각은 건너뜀)를 찾는다
            int usb = 0, cur = node;
            while (CM_Get_Parent(out int parent, cur, 0) == 0)
            {
                string id = DeviceId(parent);
                if (id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) && id.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase) < 0) { usb = parent; break; }
                cur = parent;
            }
            if (usb == 0) { r.Link = "USB 아님"; return r; }

            if (CM_Get_Parent(out int hubNode, usb, 0) != 0) return r;
            string hubId = DeviceId(hubNode);
            // 루트 허브까지 허브 수를 센다
            int depth = 0; string up = hubId; int n = hubNode;
            while (up.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) && !up.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase))
            {
                depth++;
                if (CM_Get_Parent(out n, n, 0) != 0) break;
                up = DeviceId(n);
            }
            r.HubDepth = depth;

            int port = Address(usb);
            if (port <= 0) return r;
            using var hub = OpenHub(hubId);
            if (hub.IsInvalid) return r;
            int speed = ConnectionSpeed(hub, port);
            int? flags = V2(hub, port, out _) is { } v ? v.Flags : null;
            bool superNow = flags is { } f1 && (f1 & 1) != 0;
            r.Link = superNow ? ((flags!.Value & 4) != 0 ? "USB 3.1" : "USB 3.0")
                   : speed switch { 0 => "USB 1.0", 1 => "USB 1.1", 2 => "USB 2.0", 3 => "USB 3.0", _ => "모름" };
            r.CapableKnown = flags != null;
            r.SuperCapableButSlow = flags is { } f2 && (f2 & 2) != 0 && !superNow;
            r.ThroughSlowHub = depth > 0 && SlowLink(r.Link);
        }
        catch (Exception) { }   // 윈도우가 아니거나 장치가 사라짐 → 모름
        return r;
    }

    // 드라이브 글자 → 디스크의 장치 번호(PNPDeviceID)·모델 (WMI)
    static (string? Pnp, string? Model) DiskOf(char letter)
    {
        using var parts = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{letter}:'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
        foreach (ManagementObject p in parts.Get())
        {
            using var disks = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{p["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
            foreach (ManagementObject d in disks.Get())
                return (Convert.ToString(d["PNPDeviceID"]), Convert.ToString(d["Model"]));
        }
        return (null, null);
    }

    // ------------------------------------------------------------ 쓰기 재기

    /// <summary>
    /// 메모리 루트에 megabytes 크기의 시험 파일을 바로쓰기로 써서 쓰기 속도를 잰다(다 쓰면 지운다).
    /// seconds 를 넘기면 거기서 멈추고 그때까지 쓴 양으로 센다. 결과는 r.WriteMBps / r.WriteNote 에.
    /// </summary>
    public static void MeasureWrite(char letter, Result r, int megabytes, int seconds)
    {
        r.WriteMBps = -1;
        r.WriteNote = "";
        string root = char.ToUpperInvariant(letter) + @":\";
        string file = root + ".dalvavel_speed.tmp";
        const int Chunk = 1024 * 1024;
        try
        {
            if (!Directory.Exists(root) || !new DriveInfo(root).IsReady) { r.WriteNote = "준비안됨"; return; }
            long need = (long)Math.Max(1, megabytes) * Chunk;
            if (new DriveInfo(root).AvailableFreeSpace < need + Chunk) { r.WriteNote = "빈 공간 부족"; return; }
            var buf = new byte[Chunk];
            new Random().NextBytes(buf);   // 같은 바이트면 빨라 보이는 매체가 있어 마구잡이 값으로 쓴다
            long written = 0;
            var sw = Stopwatch.StartNew();
            using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                while (written < need)
                {
                    fs.Write(buf, 0, Chunk);
                    written += Chunk;
                    if (written < need && sw.Elapsed.TotalSeconds > seconds) { r.WriteNote = $"{seconds}초 넘어 멈춤"; break; }
                }
                fs.Flush(true);
            }
            r.WriteMBps = Math.Round(written / (double)Chunk / Math.Max(sw.Elapsed.TotalSeconds, 0.001), 1);
        }
        catch (UnauthorizedAccessException) { r.WriteNote = "쓰기 금지"; }
        catch (Exception ex)
        {
            int hr = ex.HResult & 0xFFFF;
            r.WriteNote = hr == 19 ? "쓰기 금지"
                        : hr == 112 || hr == 39 ? "빈 공간 부족"
                        : hr == 21 || hr == 2 || hr == 3 || hr == 15 || hr == 1167 ? "준비안됨"
                        : "쓰기 실패: " + ex.Message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
        finally
        {
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }

    // ------------------------------------------------------------ 본체 자리 세기

    /// <summary>본체(루트 허브)의 사람이 꽂을 수 있는 USB 자리를 센다. seconds 안에 못 끝나면 Known=false.</summary>
    public static Survey PortSurvey(int seconds)
    {
        try
        {
            var t = Task.Run(SurveyNow);
            return t.Wait(TimeSpan.FromSeconds(Math.Max(1, seconds))) ? t.Result : new Survey();
        }
        catch (Exception) { return new Survey(); }
    }

    static Survey SurveyNow()
    {
        var s = new Survey();
        const int Flags = CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT;
        if (CM_Get_Device_ID_List_SizeW(out int len, "USB", Flags) != 0 || len <= 1) return s;
        var buf = new char[len];
        if (CM_Get_Device_ID_ListW("USB", buf, len, Flags) != 0) return s;
        var roots = new string(buf).Split('\0').Where(id => id.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase)).ToList();
        if (roots.Count == 0) return s;
        foreach (var id in roots)
        {
            using var hub = OpenHub(id);
            if (hub.IsInvalid) return s;
            var info = new byte[76];   // USB_NODE_INFORMATION
            if (!DeviceIoControl(hub, IOCTL_USB_GET_NODE_INFORMATION, info, info.Length, info, info.Length, out _, IntPtr.Zero)) return s;
            int count = info[6];       // NodeType(4) + bDescriptorLength + bDescriptorType + bNumberOfPorts
            for (int port = 1; port <= count; port++)
            {
                var props = new byte[512];   // USB_PORT_CONNECTOR_PROPERTIES
                BitConverter.GetBytes(port).CopyTo(props, 0);
                if (!DeviceIoControl(hub, IOCTL_USB_GET_PORT_CONNECTOR_PROPERTIES, props, props.Length, props, props.Length, out _, IntPtr.Zero)) return s;
                if ((BitConverter.ToInt32(props, 8) & 1) == 0) continue;   // PortIsUserConnectable
                if (V2(hub, port, out int protocols) == null) return s;
                // 3.0 자리 하나는 2.0 쪽과 3.0 쪽 두 칸으로 보인다: 2.0 쪽은 전부에, 3.0 쪽은 3.0 에 센다
                if ((protocols & 4) != 0) s.Super++;
                if ((protocols & 3) != 0) s.Total++;
            }
        }
        s.Known = true;
        return s;
    }

    // ------------------------------------------------------------ 윈도우 (cfgmgr32, USB 허브 IOCTL)

    static string DeviceId(int devInst)
    {
        var buf = new char[260];
        return CM_Get_Device_IDW(devInst, buf, buf.Length, 0) == 0 ? new string(buf).TrimEnd('\0') : "";
    }

    // USB 장치의 Address = 허브의 자리 번호
    static int Address(int devInst)
    {
        var b = new byte[4]; int len = 4;
        return CM_Get_DevNode_Registry_PropertyW(devInst, CM_DRP_ADDRESS, out _, b, ref len, 0) == 0 ? BitConverter.ToInt32(b, 0) : 0;
    }

    static SafeFileHandle OpenHub(string hubInstanceId)
        => CreateFileW(@"\\?\" + hubInstanceId.Replace('\\', '#') + "#{f18a0e88-c30c-11d0-8815-00a0c906bed8}",
                       GENERIC_WRITE, FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

    // USB_NODE_CONNECTION_INFORMATION_EX 의 Speed (0 저속, 1 전속, 2 고속, 3 초고속), 모르면 -1
    static int ConnectionSpeed(SafeFileHandle hub, int port)
    {
        var b = new byte[512];
        BitConverter.GetBytes(port).CopyTo(b, 0);
        return DeviceIoControl(hub, IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX, b, b.Length, b, b.Length, out _, IntPtr.Zero) ? b[23] : -1;
    }

    // USB_NODE_CONNECTION_INFORMATION_EX_V2 (윈도우 8 부터) — Flags: 1 지금 3.0, 2 3.0 을 함, 4 지금 3.1
    static (int Flags, int Protocols)? V2(SafeFileHandle hub, int port, out int protocols)
    {
        protocols = 0;
        var b = new byte[16];
        BitConverter.GetBytes(port).CopyTo(b, 0);
        BitConverter.GetBytes(16).CopyTo(b, 4);
        BitConverter.GetBytes(7).CopyTo(b, 8);   // 묻는 쪽이 아는 규격: 1.1 | 2.0 | 3.0
        if (!DeviceIoControl(hub, IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX_V2, b, b.Length, b, b.Length, out _, IntPtr.Zero)) return null;
        protocols = BitConverter.ToInt32(b, 8);
        return (BitConverter.ToInt32(b, 12), protocols);
    }

    const int CM_DRP_ADDRESS = 0x1D;
    const int CM_GETIDLIST_FILTER_ENUMERATOR = 0x1;
    const int CM_GETIDLIST_FILTER_PRESENT = 0x100;
    const uint GENERIC_WRITE = 0x40000000;
    const uint FILE_SHARE_WRITE = 2;
    const uint OPEN_EXISTING = 3;
    const int IOCTL_USB_GET_NODE_INFORMATION = 0x220408;
    const int IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX = 0x220448;
    const int IOCTL_USB_GET_PORT_CONNECTOR_PROPERTIES = 0x220458;
    const int IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX_V2 = 0x22045C;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Locate_DevNodeW(out int devInst, string deviceId, int flags);
    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_Parent(out int parent, int devInst, int flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_IDW(int devInst, char[] buffer, int length, int flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_DevNode_Registry_PropertyW(int devInst, int property, out int regType, byte[] buffer, ref int length, int flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_ID_List_SizeW(out int length, string filter, int flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_ID_ListW(string filter, char[] buffer, int length, int flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, int code, byte[] inBuf, int inLen, byte[] outBuf, int outLen, out int returned, IntPtr overlapped);
}
