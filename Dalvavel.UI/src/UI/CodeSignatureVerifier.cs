using System.Runtime.InteropServices;

namespace Dalvavel.UI;

/// <summary>
/// 파일의 디지털 서명(Authenticode) 확인 — 윈도우의 WinVerifyTrust 에 묻는다.
/// 확인하지 못하면(윈도우가 아님 등) 믿지 않는다.
/// </summary>
public static class CodeSignatureVerifier
{
    /// <summary>서명이 있고 믿을 수 있으면 true. 아니면 false 와 함께 why 에 까닭을 적는다.</summary>
    public static bool Verify(string path, ref string? why)
    {
        try
        {
            var file = new WINTRUST_FILE_INFO
            {
                cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = path,
            };
            IntPtr pFile = Marshal.AllocHGlobal(file.cbStruct);
            try
            {
                Marshal.StructureToPtr(file, pFile, false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = WTD_SAFER_FLAG,
                };
                var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                int hr = WinVerifyTrust(new IntPtr(-1), ref action, ref data);   // INVALID_HANDLE_VALUE = 창 없이
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                if (hr == 0) return true;
                why = unchecked((uint)hr) switch
                {
                    0x800B0100 => "서명이 없습니다",
                    0x80096010 => "서명 뒤에 파일이 바뀌었습니다",
                    0x800B0101 => "서명 인증서가 만료되었습니다",
                    0x800B0109 => "믿을 수 없는 인증서로 서명되었습니다",
                    0x800B0111 => "이 PC 가 막은 서명입니다",
                    _ => $"서명을 믿을 수 없습니다 (0x{hr:X8})",
                };
                return false;
            }
            finally
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }
        catch (Exception ex)
        {
            why = "서명을 확인하지 못했습니다 (" + ex.Message + ")";
            return false;
        }
    }

    static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    const int WTD_UI_NONE = 2;
    const int WTD_REVOKE_NONE = 0;
    const int WTD_CHOICE_FILE = 1;
    const int WTD_STATEACTION_VERIFY = 1;
    const int WTD_STATEACTION_CLOSE = 2;
    const int WTD_SAFER_FLAG = 0x100;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public int cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_DATA
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
