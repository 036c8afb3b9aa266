using System.Runtime.InteropServices;

namespace Dalvavel.UI.Services;

/// <summary>
/// 이 PC 의 스피커 음량 한 줄 — "음량 35%" / "음소거 (음량 35%)" / "소리 장치 없음".
/// 안내 목소리가 안 들렸다는 말이 오면 기록에서 음량을 본다. 못 읽으면 null.
/// </summary>
public static class SystemVolumeReader
{
    public static string? Describe()
    {
        try
        {
            var en = (IMMDeviceEnumerator)new MMDeviceEnumerator();
            // eRender(0), eMultimedia(1) — 기본 스피커
            if (en.GetDefaultAudioEndpoint(0, 1, out var dev) != 0 || dev == null) return "소리 장치 없음";
            var iid = typeof(IAudioEndpointVolume).GUID;
            if (dev.Activate(ref iid, 23 /* CLSCTX_ALL */, IntPtr.Zero, out var o) != 0) return null;
            var vol = (IAudioEndpointVolume)o;
            if (vol.GetMasterVolumeLevelScalar(out float level) != 0) return null;
            vol.GetMute(out bool mute);
            int pct = (int)Math.Round(level * 100);
            return mute ? $"음소거 (음량 {pct}%)" : $"음량 {pct}%";
        }
        catch (Exception) { return null; }   // 윈도우가 아니거나 오디오 서비스가 꺼짐
    }

    // Core Audio (mmdeviceapi.h / endpointvolume.h) — 쓰는 자리까지만 순서대로 적는다.
    [ComImport, Guid("BCDE0395-E52F-467C-8E3D-C4579291692E")]
    class MMDeviceEnumerator { }

    [ComImport, Guid("A95664D2-9614-4F35-A746-DE8DB63617E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMMDeviceEnumerator
    {
        [PreserveSig] int EnumAudioEndpoints(int dataFlow, int stateMask, out IntPtr devices);
        [PreserveSig] int GetDefaultAudioEndpoint(int dataFlow, int role, out IMMDevice endpoint);
    }

    [ComImport, Guid("D666063F-1587-4E43-81F1-B948E807363F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMMDevice
    {
        [PreserveSig] int Activate(ref Guid iid, int clsCtx, IntPtr activationParams, [MarshalAs(UnmanagedType.IUnknown)] out object o);
    }

    [ComImport, Guid("5CDF2C82-841E-4546-9722-0CF74078229A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioEndpointVolume
    {
        [PreserveSig] int RegisterControlChangeNotify(IntPtr notify);
        [PreserveSig] int UnregisterControlChangeNotify(IntPtr notify);
        [PreserveSig] int GetChannelCount(out uint count);
        [PreserveSig] int SetMasterVolumeLevel(float db, ref Guid ctx);
        [PreserveSig] int SetMasterVolumeLevelScalar(float level, ref Guid ctx);
        [PreserveSig] int GetMasterVolumeLevel(out float db);
        [PreserveSig] int GetMasterVolumeLevelScalar(out float level);
        [PreserveSig] int SetChannelVolumeLevel(uint channel, float db, ref Guid ctx);
        [PreserveSig] int SetChannelVolumeLevelScalar(uint channel, float level, ref Guid ctx);
        [PreserveSig] int GetChannelVolumeLevel(uint channel, out float db);
        [PreserveSig] int GetChannelVolumeLevelScalar(uint channel, out float level);
        [PreserveSig] int SetMute([MarshalAs(UnmanagedType.Bool)] bool mute, ref Guid ctx);
        [PreserveSig] int GetMute([MarshalAs(UnmanagedType.Bool)] out bool mute);
    }
}
