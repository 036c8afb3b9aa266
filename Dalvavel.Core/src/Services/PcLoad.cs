using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Dalvavel.Core.Services;

/// <summary>
/// 사용 PC 부하 한 줄 표시용 — 메모리는 Win32 GlobalMemoryStatusEx(가벼움),
/// CPU는 Win32 GetSystemTimes를 250ms 간격으로 두 번 읽어 그 차이로 계산한다. 조회 실패 시 빈 문자열.
/// </summary>
public static class PcLoad
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    // CPU 사용률 — GetSystemTimes(idle/kernel/user)는 가벼운 P/Invoke라 WMI 조회가 필요 없다.
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    /// <summary>
    /// Field order and types must match the native struct; reordering or retyping breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>"메모리 9.0/63.7GB(14%)" 형식 — 사용/전체 GB + 사용률%. 실패 시 "".</summary>
    public static string Memory()
    {
        try
        {
            // The API rejects the struct unless dwLength holds its size, so the call fails and the
            // method returns "".
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (!GlobalMemoryStatusEx(ref ms) || ms.ullTotalPhys == 0)
            {
                return "";
            }

            const double GB = 1024.0 * 1024 * 1024;
            var total = ms.ullTotalPhys / GB;
            var used = (ms.ullTotalPhys - ms.ullAvailPhys) / GB;
            return $"메모리 {used:0.0}/{total:0.0}GB({ms.dwMemoryLoad}%)";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// 현재 사용 현황 스냅샷 — "메모리 … · CPU …". CPU는 GetSystemTimes를 250ms 간격으로
    /// 두 번 읽어 그 사이의 사용률로 계산한다. CPU 조회 실패 시 메모리만 표시.
    /// </summary>
    public static async Task<string> SnapshotAsync()
    {
        var mem = Memory();
        var cpu = "";
        try
        {
            if (GetSystemTimes(out var idle0, out var kernel0, out var user0))
            {
                // Nothing after this touches the UI, so the continuation need not resume on the
                // caller's context.
                await Task.Delay(250).ConfigureAwait(false);
                if (GetSystemTimes(out var idle1, out var kernel1, out var user1))
                {
                    // 커널 시간에는 유휴 시간이 포함된다.
                    var busyAndIdle = kernel1 - kernel0 + (user1 - user0);
                    var idle = idle1 - idle0;
                    // A zero interval would divide by zero, so CPU stays empty.
                    if (busyAndIdle > 0)
                    {
                        // Busy share of the interval. For example, 1000 ticks with 250 idle gives
                        // 75%. The clamp holds it within 0–100.
                        cpu = $"CPU {Math.Clamp(100d * (busyAndIdle - idle) / busyAndIdle, 0d, 100d):0}%";
                    }
                }
            }
        }
        catch
        {
            /* CPU 조회 불가 — 메모리만 표시 */
        }

        // If either part is empty, the other is shown alone. If both are empty, the result is "".
        return mem.Length > 0 && cpu.Length > 0 ? $"{mem} · {cpu}" : mem + cpu;
    }
}
