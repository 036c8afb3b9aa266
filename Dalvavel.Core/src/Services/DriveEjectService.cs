using System.Runtime.InteropServices;

namespace Dalvavel.Core.Services;

/// <summary>안전하게 빼기 — 볼륨을 잠그고 내린 뒤 매체 꺼내기(kernel32 DeviceIoControl).</summary>
public static class DriveEjectService
{
    const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
    const uint FSCTL_LOCK_VOLUME = 0x00090018, FSCTL_DISMOUNT_VOLUME = 0x00090020;
    const uint IOCTL_STORAGE_MEDIA_REMOVAL = 0x002D4804, IOCTL_STORAGE_EJECT_MEDIA = 0x002D4808;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(IntPtr h, uint code, byte[]? inBuf, int inSize, IntPtr outBuf, int outSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr h);

    /// <summary>빼기에 성공하면 true. 실패하면 why 에 까닭(다른 프로그램이 쓰는 중 등).</summary>
    public static bool TryEject(char letter, ref string why)
    {
        IntPtr h = CreateFile(@"\\.\" + char.ToUpperInvariant(letter) + ":", GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (h == IntPtr.Zero || h == new IntPtr(-1)) { why = "드라이브를 열지 못함(오류 " + Marshal.GetLastWin32Error() + ")"; return false; }
        try
        {
            bool locked = false;
            for (int i = 0; i < 10 && !locked; i++)
            {
                locked = DeviceIoControl(h, FSCTL_LOCK_VOLUME, null, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
                if (!locked) Thread.Sleep(300);
            }
            if (!locked) { why = "다른 프로그램이 메모리를 쓰는 중"; return false; }
            if (!DeviceIoControl(h, FSCTL_DISMOUNT_VOLUME, null, 0, IntPtr.Zero, 0, out _, IntPtr.Zero)) { why = "볼륨을 내리지 못함(오류 " + Marshal.GetLastWin32Error() + ")"; return false; }
            DeviceIoControl(h, IOCTL_STORAGE_MEDIA_REMOVAL, new byte[] { 0 }, 1, IntPtr.Zero, 0, out _, IntPtr.Zero);
            if (!DeviceIoControl(h, IOCTL_STORAGE_EJECT_MEDIA, null, 0, IntPtr.Zero, 0, out _, IntPtr.Zero)) { why = "꺼내기 실패(오류 " + Marshal.GetLastWin32Error() + ")"; return false; }
            why = "";
            return true;
        }
        finally { CloseHandle(h); }
    }
}
