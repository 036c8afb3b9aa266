/*
 * Writes login, auto-login and download-folder values for several external updaters, mostly under
 * the current user's registry hive, and for some vendors under both 32- and 64-bit HKLM views or
 * an ini file. WriteVendorRegistry normalizes a drive string, then dispatches on VendorCategory to
 * one private writer per vendor family. ApplyVendorDownloadPath and FixGiniWorkFolderOnly move a
 * folder off removable drives before recording it. ClearGiniMappyCredentials,
 * WriteGiniMappyAccountOnly and WriteGiniMappyRegistry share the GiniUserSubKeys list, so each
 * value goes to every listed key that can be opened. Most steps swallow exceptions so that one
 * unwritable key does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

/// <summary>
/// Holds no instance state. Every member works directly on the registry or on files, so calls can
/// be made in any order, and repeating a call with the same arguments writes the same values again.
/// </summary>
public class RegistrySyncService
{
    /// <summary>
    /// 기디(KiDiMa) 등 계정이 이전 회원의 ID/Info(비밀번호)를 자동으로 넣어버리는 문제를 해결하기 위해
    /// UpdateCenter 레지스트리의 로그인 정보를 모두 지웁니다.
    /// (SAVE/AUTO 같은 옵션 값은 유지하여 사용자 편의성을 지킵니다.)
    /// </summary>
    public void ClearGiniMappyCredentials(bool presetFirstMenu = false)
    {
        // Values are blanked rather than deleted, so each name stays present as an empty string. A
        // subkey that did not exist is created by CreateSubKey just to hold the blanks.
        string[] subKeys = GiniUserSubKeys;
        // These ID and password names match the ones WriteGiniMappyAccountOnly and
        // WriteGiniMappyRegistry fill, so a clear followed by a write leaves no stale alias
        // holding an earlier account.
        string[] idKeys = { "ID", "UserId", "user_id", "SaveId" };
        string[] pwKeys = { "INFO", "Info", "Pass", "Password", "user_pw", "SavePw" };
        foreach (var subKey in subKeys)
        {
            // A failure on one subkey, such as access denied, is swallowed so the remaining
            // subkeys are still cleared.
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey);
                if (key == null) continue;
                foreach (var idKey in idKeys) key.SetValue(idKey, "", RegistryValueKind.String);
                foreach (var pwKey in pwKeys) key.SetValue(pwKey, "", RegistryValueKind.String);
                // LAST_MODE becomes 1 when presetFirstMenu is true and 0 otherwise. It is written
                // on every call, while SAVE and AUTO are not touched here.
                key.SetValue("LAST_MODE", presetFirstMenu ? 1 : 0, RegistryValueKind.DWord);
            }
            catch { }
        }
    }

    /// <summary>
    /// Writes only account and drive values. The option flags that WriteGiniMappyRegistry sets
    /// (BIG, AUTORUN, INSTALL_MODE and the rest) are left as they are.
    /// </summary>
    public void WriteGiniMappyAccountOnly(string id, string pass, string fullDrive = "", string driveLetter = "")
    {
        // Nothing is written when both id and fullDrive are empty, so a password alone never
        // triggers a write.
        if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(fullDrive)) return;
        string[] subKeys = GiniUserSubKeys;
        foreach (var subKey in subKeys)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey);
                if (key == null) continue;
                if (!string.IsNullOrEmpty(id))
                {
                    key.SetValue("ID", id, RegistryValueKind.String);
                    key.SetValue("UserId", id, RegistryValueKind.String);
                    key.SetValue("user_id", id, RegistryValueKind.String);
                    key.SetValue("SaveId", id, RegistryValueKind.String);
                }
                // An empty pass leaves any stored password values as they were, so
                // ClearGiniMappyCredentials must run first if an old password has to go.
                if (!string.IsNullOrEmpty(pass))
                {
                    // Registry value names are case-insensitive, so INFO and Info name one value,
                    // and the second write just sets it again.
                    key.SetValue("INFO", pass, RegistryValueKind.String);
                    key.SetValue("Info", pass, RegistryValueKind.String);
                    key.SetValue("Pass", pass, RegistryValueKind.String);
                    key.SetValue("Password", pass, RegistryValueKind.String);
                    key.SetValue("user_pw", pass, RegistryValueKind.String);
                    key.SetValue("SavePw", pass, RegistryValueKind.String);
                }
                if (!string.IsNullOrEmpty(fullDrive))
                {
                    key.SetValue("Drive", fullDrive, RegistryValueKind.String);
                    key.SetValue("TargetDrive", fullDrive, RegistryValueKind.String);
                    // DriveLetter is written only together with a non-empty fullDrive. A letter
                    // passed with an empty fullDrive is ignored.
                    if (!string.IsNullOrEmpty(driveLetter))
                    {
                        key.SetValue("DriveLetter", driveLetter, RegistryValueKind.String);
                    }
                }
                // With no id, only the drive values are written and the save and auto-login flags
                // stay as found. For example, id "" with fullDrive "D:\" writes Drive and
                // TargetDrive and moves to the next subkey.
                if (string.IsNullOrEmpty(id))
                    continue;
                key.SetValue("SAVE", 1, RegistryValueKind.DWord);
                key.SetValue("AUTO", 1, RegistryValueKind.DWord);
                key.SetValue("AutoLogin", 1, RegistryValueKind.DWord);
                key.SetValue("SaveLoginInfo", 1, RegistryValueKind.DWord);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns false only when an exception escapes the chosen writer. A category with no case,
    /// such as FineDrive, writes nothing and still returns true.
    /// </summary>
    public bool WriteVendorRegistry(VendorCategory category, string userId, string userPassword, string targetDriveLetter)
    {
        try
        {
            // A blank drive defaults to "E:\". Otherwise trailing backslashes are trimmed and
            // exactly one is added, so "d:" and "d:\\" both become "d:\".
            string fullDrive = string.IsNullOrWhiteSpace(targetDriveLetter) ? "E:\\" : targetDriveLetter.TrimEnd('\\') + "\\";
            // The letter is the first character, uppercased, so "d:\" gives "D". A folder such as
            // "D:\Maps" also yields "D" here, while fullDrive keeps the whole "D:\Maps\".
            string driveLetter = fullDrive.Substring(0, 1).ToUpper();
            
            switch (category)
            {
                case VendorCategory.GiniMappy:
                    WriteGiniMappyRegistry(userId, userPassword, fullDrive, driveLetter);
                    break;
                case VendorCategory.Hyundai:
                case VendorCategory.Kia:
                case VendorCategory.Genesis:
                case VendorCategory.HyundaiKia:
                    WriteHyundaiKiaRegistry(userId, userPassword, fullDrive);
                    break;
                case VendorCategory.Atlan:
                    WriteAtlanRegistry(userId, userPassword, fullDrive);
                    break;
                case VendorCategory.Inavi:
                    WriteInaviRegistry(userId, userPassword, fullDrive);
                    break;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike WriteGiniMappyAccountOnly, this writes the option flags and drive values on every
    /// call. The subkey loops have no try, so the first exception stops the writes and reaches
    /// WriteVendorRegistry, which returns false.
    /// </summary>
    private void WriteGiniMappyRegistry(string id, string pass, string fullDrive, string driveLetter)
    {
        // UpdateCenter는 버전·회사별로 경로가 다름 (PIU-5000 = USER/user, Hyundai = M&Soft\UpdateCenter)
        string[] subKeys = GiniUserSubKeys;

        foreach (var subKey in subKeys)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey);
            if (key == null) continue;
            if (!string.IsNullOrEmpty(id))
            {
                key.SetValue("ID", id, RegistryValueKind.String);
                key.SetValue("UserId", id, RegistryValueKind.String);
                key.SetValue("user_id", id, RegistryValueKind.String);
                key.SetValue("SaveId", id, RegistryValueKind.String);
            }
            if (!string.IsNullOrEmpty(pass))
            {
                key.SetValue("INFO", pass, RegistryValueKind.String);
                key.SetValue("Info", pass, RegistryValueKind.String);
                key.SetValue("Pass", pass, RegistryValueKind.String);
                key.SetValue("Password", pass, RegistryValueKind.String);
                key.SetValue("user_pw", pass, RegistryValueKind.String);
                key.SetValue("SavePw", pass, RegistryValueKind.String);
            }
            // These flags are set even when id and pass are empty, so a call with no credentials
            // still turns on saving and auto-login.
            key.SetValue("SAVE", 1, RegistryValueKind.DWord);
            key.SetValue("AUTO", 1, RegistryValueKind.DWord);
            key.SetValue("BIG", 0, RegistryValueKind.DWord); // 0 = 작은 버전, 1 = 큰 버전
            key.SetValue("AUTORUN", 1, RegistryValueKind.DWord); // 무인시작
            key.SetValue("INSTALL_MODE", 0, RegistryValueKind.DWord);
            key.SetValue("INSTALL_CHOICE", 1, RegistryValueKind.DWord);
            key.SetValue("TRAFFIC_DEFAULT", 1, RegistryValueKind.DWord);
            key.SetValue("AutoLogin", 1, RegistryValueKind.DWord);
            key.SetValue("SaveLoginInfo", 1, RegistryValueKind.DWord);
            key.SetValue("Drive", fullDrive, RegistryValueKind.String);
            key.SetValue("DriveLetter", driveLetter, RegistryValueKind.String);
            key.SetValue("TargetDrive", fullDrive, RegistryValueKind.String);
        }

        // 다운로드 경로 (HYUNDAI MNSOFT 우선 — 구버전 PATH와 혼선 방지)
        string[] pathKeys =
        {
            "Software\\HYUNDAI MNSOFT\\Update Center\\PATH",
            "Software\\M&Soft\\UpdateCenter\\PATH",
            "Software\\UpdateCenter\\PATH"
        };
        // Each PATH key gets the bare drive in DATA and TargetDrive. ApplyVendorDownloadPath and
        // FixGiniWorkFolderOnly later overwrite DATA with a full folder path.
        foreach (var pathKey in pathKeys)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(pathKey);
            if (key == null) continue;
            key.SetValue("DATA", fullDrive, RegistryValueKind.String);
            key.SetValue("TargetDrive", fullDrive, RegistryValueKind.String);
        }

        // 관리자 권한 실행 (Windows Vista+ Layers)
        try
        {
            // A Layers value maps an executable path to compatibility flags, and "~ RUNASADMIN"
            // asks Windows to start that exe elevated. The value is written for every candidate
            // path, whether or not the file exists.
            using var layersKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
            if (layersKey != null)
            {
                string[] pathCandidates =
                {
                    @"C:\Program Files (x86)\HYUNDAI MNSOFT\Update Center\UpdateCenter.exe",
                    @"C:\Program Files\HYUNDAI MNSOFT\Update Center\UpdateCenter.exe",
                    @"C:\Program Files (x86)\Update Center\UpdateCenter.exe",
                    @"C:\Program Files\Update Center\UpdateCenter.exe"
                };
                foreach (var exePath in pathCandidates)
                {
                    layersKey.SetValue(exePath, "~ RUNASADMIN", RegistryValueKind.String);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes one key with three prefixed copies of each value (HM_, KM_, GN_). It is used for all
    /// four of the Hyundai, Kia, Genesis and HyundaiKia categories. No drive letter is written
    /// here, only the full drive.
    /// </summary>
    private void WriteHyundaiKiaRegistry(string id, string pass, string fullDrive)
    {
        string legacy = @"Software\HYUNDAI MOTOR GROUP\NavigationUpdater\KR_User";
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(legacy);
        if (key != null)
        {
            if (!string.IsNullOrEmpty(id))
            {
                key.SetValue("HM_UserID", id, RegistryValueKind.String);
                key.SetValue("KM_UserID", id, RegistryValueKind.String);
                key.SetValue("GN_UserID", id, RegistryValueKind.String);
            }
            if (!string.IsNullOrEmpty(pass))
            {
                key.SetValue("HM_UserInfo", pass, RegistryValueKind.String);
                key.SetValue("KM_UserInfo", pass, RegistryValueKind.String);
                key.SetValue("GN_UserInfo", pass, RegistryValueKind.String);
            }
            // The auto-login flags for all three prefixes are set even when id and pass are empty.
            key.SetValue("HM_member_CheckedAuto", 1, RegistryValueKind.DWord);
            key.SetValue("KM_member_CheckedAuto", 1, RegistryValueKind.DWord);
            key.SetValue("GN_member_CheckedAuto", 1, RegistryValueKind.DWord);
            key.SetValue("TargetDrive", fullDrive, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Writes one key. UserID and UserPW are set only when non-empty, while AutoLogin and
    /// TargetDrive are written on every call.
    /// </summary>
    private void WriteAtlanRegistry(string id, string pass, string fullDrive)
    {
        // AtlanUpdateManager.exe는 HKCU\Software\mappers\AtlanUpdateManager 를 읽음
        string atlanKey = @"Software\mappers\AtlanUpdateManager";
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(atlanKey);
        if (key != null)
        {
            if (!string.IsNullOrEmpty(id))
            {
                key.SetValue("UserID", id, RegistryValueKind.String);
            }
            if (!string.IsNullOrEmpty(pass))
            {
                key.SetValue("UserPW", pass, RegistryValueKind.String);
            }
            key.SetValue("AutoLogin", 1, RegistryValueKind.DWord);
            key.SetValue("TargetDrive", fullDrive, RegistryValueKind.String); // 임의 범용 방어
        }
    }

    private void WriteInaviRegistry(string id, string pass, string fullDrive)
    {
        string[] subKeys = {
            @"Software\Thinkware\INAVI",
            @"Software\INAVISelfUpgrader_Login",
            @"Software\Thinkware\INAVIContentsManager",
            @"Software\Thinkware\INAVISmartUpgrader"
        };
        
        foreach (var subKey in subKeys)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey);
            if (key != null)
            {
                // NOTE: 이전 회원 비밀번호 자동 입력 문제 해결용 - 기존 Pass 값을 완전히 삭제
                try { key.DeleteValue("Pass", false); } catch { }
                // DeleteValue with false does not throw when the value is absent. Deleting before
                // writing means an empty pass leaves these names missing instead of still holding
                // an earlier member's password.
                try { key.DeleteValue("SavePw", false); } catch { }
                try { key.DeleteValue("Password", false); } catch { }
                // PW is only removed. A new password goes to Pass, SavePw and Password alone.
                try { key.DeleteValue("PW", false); } catch { }
                // Unlike the password values, the ID values are not removed first, so an empty id
                // keeps whatever ID was stored before.
                if (!string.IsNullOrEmpty(id))
                {
                    key.SetValue("ID", id, RegistryValueKind.String);
                    key.SetValue("SaveId", id, RegistryValueKind.String);
                    key.SetValue("UserId", id, RegistryValueKind.String);
                }
                if (!string.IsNullOrEmpty(pass))
                {
                    key.SetValue("Pass", pass, RegistryValueKind.String);
                    key.SetValue("SavePw", pass, RegistryValueKind.String);
                    key.SetValue("Password", pass, RegistryValueKind.String);
                }
                key.SetValue("AutoLogin", 1, RegistryValueKind.DWord);
                key.SetValue("SaveLoginInfo", 1, RegistryValueKind.DWord);
                key.SetValue("TargetDrive", fullDrive, RegistryValueKind.String);
            }
        }
    }

    /// <summary>정품 SMARTv2(SmartUpdatePartner) 다운로드 경로 — OptionAll에 경로 없으면 갱신창 빈 칸</summary>
    public void PrepareCommercialUpdater(string downloadPath, bool tdcv, string exePath = "")
    {
        // The outer catch swallows any failure, so callers get no sign whether the path or the
        // compatibility entries were written.
        try
        {
            // A blank downloadPath skips only the path step. The Layers entries below are still
            // written.
            if (!string.IsNullOrWhiteSpace(downloadPath))
            {
                downloadPath = downloadPath.Trim();
                // A failure to create the directory is ignored, and the registry value is written
                // anyway.
                try { System.IO.Directory.CreateDirectory(downloadPath); } catch { }
                using var reserved = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"SOFTWARE\SmartUpdatePartner\Updater\reserved");
                reserved?.SetValue("DOWNLOAD_PATH", downloadPath, RegistryValueKind.String);
                // With tdcv, the same path is stored under the TDCV reserved key in addition to
                // the plain key.
                if (tdcv)
                {
                    using var tdcvReserved = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                        @"SOFTWARE\SmartUpdatePartnerTDCV\Updater\reserved");
                    tdcvReserved?.SetValue("DOWNLOAD_PATH", downloadPath, RegistryValueKind.String);
                }
            }

            // tdcv picks which relative exe path is joined to both Program Files roots below.
            string smartExe = tdcv
                ? @"Smart Update Partner TDCV\Updater\SmartUpdatePartnerTDCV.exe"
                : @"Smart Update Partner\Updater\SmartUpdatePartner.exe";

            // A caller-supplied exePath goes first. Distinct with OrdinalIgnoreCase then drops a
            // default that equals it in any letter case, so no path is written twice.
            var exePaths = new List<string>();
            if (!string.IsNullOrWhiteSpace(exePath))
                exePaths.Add(exePath.Trim());
            exePaths.Add(@"C:\Program Files (x86)\" + smartExe);
            exePaths.Add(@"C:\Program Files\" + smartExe);

            // The key is disposed in the finally below, so the handle is released even when a
            // SetValue throws.
            var layersKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
            try
            {
                foreach (var path in exePaths.Distinct(StringComparer.OrdinalIgnoreCase))
                    layersKey?.SetValue(path, "~ RUNASADMIN", RegistryValueKind.String);
            }
            finally
            {
                layersKey?.Dispose();
            }
        }
        catch (Exception) { }
    }

    /// <summary>VendorCategory별 통합 다운로드 경로 (기어스 설정)</summary>
    public void ApplyAllVendorDownloadPaths(DalvavelSettings settings)
    {
        // Hyundai, Kia and Genesis are not listed, because HyundaiKia takes the same branch in
        // ApplyVendorDownloadPath. The paths it returns are discarded, so settings keep the
        // original values even when a removable path was redirected.
        ApplyVendorDownloadPath(VendorCategory.GiniMappy, settings.GetEffectiveDownloadPath(VendorCategory.GiniMappy));
        ApplyVendorDownloadPath(VendorCategory.Atlan, settings.GetEffectiveDownloadPath(VendorCategory.Atlan));
        ApplyVendorDownloadPath(VendorCategory.FineDrive, settings.GetEffectiveDownloadPath(VendorCategory.FineDrive));
        ApplyVendorDownloadPath(VendorCategory.HyundaiKia, settings.GetEffectiveDownloadPath(VendorCategory.HyundaiKia));
        ApplyVendorDownloadPath(VendorCategory.Inavi, settings.GetEffectiveDownloadPath(VendorCategory.Inavi));
    }

    /// <summary>
    /// Trailing slashes of either kind collapse to one backslash: "D:\DALVAVEL\\" and "D:\DALVAVEL/"
    /// both become "D:\DALVAVEL\".
    /// </summary>
    private static string WithTrailingSlash(string path) =>
        path.TrimEnd('\\', '/') + "\\";

    /// <summary>
    /// Relative paths have an empty root and count as not removable. Any DriveInfo error also
    /// yields false, so an unreadable path is treated as if it were on a fixed drive.
    /// </summary>
    private static bool IsRemovablePath(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path) ?? "";
            if (root.Length == 0) return false;
            var dr = new DriveInfo(root);
            return dr.DriveType == DriveType.Removable;
        }
        catch { return false; }
    }

    /// <summary>
    /// Takes the first fixed, ready drive in GetDrives order, for example "C:\DALVAVEL". It returns
    /// empty when none qualifies or enumeration fails, and callers then give up.
    /// </summary>
    private static string FallbackFixedPath()
    {
        try
        {
            foreach (var dr in DriveInfo.GetDrives())
            {
                if (dr.DriveType == DriveType.Fixed && dr.IsReady)
                    return Path.Combine(dr.RootDirectory.FullName, "DALVAVEL");
            }
        }
        catch { }
        return "";
    }

    /// <summary>이미 등록된 USB 경로(F:\ 등)라도 읽을 때마다 내장 드라이브로 정정</summary>
    public string ApplyVendorDownloadPath(VendorCategory category, string path)
    {
        // Returns empty for a blank path, and for a removable path when no fixed drive is
        // available; nothing is written in either case.
        if (string.IsNullOrWhiteSpace(path)) return "";
        path = path.Trim();
        // For example, "F:\Maps" on a removable drive becomes "C:\DALVAVEL" when C: is the first
        // fixed, ready drive. The original subfolder is not carried over.
        if (IsRemovablePath(path))
        {
            var fixedPath = FallbackFixedPath();
            if (fixedPath.Length == 0) return "";
            path = fixedPath;
        }
        // The folder is created before any registry write. A failure here is ignored and the path
        // is still recorded.
        try { Directory.CreateDirectory(path); } catch (Exception) { }

        try
        {
            // The path format differs per vendor. The Gini DATA and SmartUpdatePartner values take
            // the path as given, while the Atlan and FineDrive values get exactly one trailing
            // backslash.
            switch (category)
            {
                case VendorCategory.GiniMappy:
                    string[] giniPathKeys =
                    {
                        @"Software\HYUNDAI MNSOFT\Update Center\PATH",
                        @"Software\M&Soft\UpdateCenter\PATH",
                        @"Software\UpdateCenter\PATH"
                    };
                    foreach (var pathKey in giniPathKeys)
                    {
                        using var giniPath = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(pathKey);
                        giniPath?.SetValue("DATA", path, RegistryValueKind.String);
                    }
                    break;

                // DOWNPATH and HDDDOWNPATH get the same value in both registry views. HKLM writes
                // usually need elevation, and WriteHklmBothViews ignores any failure.
                case VendorCategory.Atlan:
                    // NOTE: 정품 AtlanUpdateManager는 DOWNPATH REG_SZ 사용
                    WriteHklmBothViews(@"SOFTWARE\Mappers\DeskTop\Config", "DOWNPATH", WithTrailingSlash(path));
                    WriteHklmBothViews(@"SOFTWARE\Mappers\DeskTop\Config", "HDDDOWNPATH", WithTrailingSlash(path));
                    break;

                case VendorCategory.FineDrive:
                    // The value goes to HKLM in both views and again to HKCU, so at least the
                    // current-user copy can land without elevation.
                    WriteHklmBothViews(@"SOFTWARE\FineDigital\FineEzDownloader\Config", "DOWNPATH", WithTrailingSlash(path));
                    using (var fineUser = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                               @"SOFTWARE\FineDigital\FineEzDownloader\Config"))
                        fineUser?.SetValue("DOWNPATH", WithTrailingSlash(path), RegistryValueKind.String);
                    break;

                case VendorCategory.Hyundai:
                case VendorCategory.Kia:
                case VendorCategory.Genesis:
                case VendorCategory.HyundaiKia:
                    // For this family the path goes to any StorageFolder line in the ini (if the
                    // ini exists) and to the SmartUpdatePartner reserved key.
                    PatchNauStorageFolder(path);
                    using (var smart = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                               @"SOFTWARE\SmartUpdatePartner\Updater\reserved"))
                        smart?.SetValue("DOWNLOAD_PATH", path, RegistryValueKind.String);
                    break;

                case VendorCategory.Inavi:
                    ExternalUpdaterService.ApplyInaviDownloadFolder(path);
                    break;
            }
        }
        catch (Exception) { }
        // Returns the path actually recorded, which differs from the input after a redirect away
        // from a removable drive.
        return path;
    }

    /// <summary>기디 작업폴더만 정정 — 기어스에서 다른 벤더 경로 덮어쓰지 않음</summary>
    public string FixGiniWorkFolderOnly(string path)
    {
        // Same blank-path and removable-drive rules as ApplyVendorDownloadPath, but only the three
        // Gini PATH DATA values are written.
        if (string.IsNullOrWhiteSpace(path)) return "";
        path = path.Trim();
        if (IsRemovablePath(path))
        {
            var fixedPath = FallbackFixedPath();
            if (fixedPath.Length == 0) return "";
            path = fixedPath;
        }
        try
        {
            try { Directory.CreateDirectory(path); } catch { }
            string[] giniPathKeys =
            {
                @"Software\HYUNDAI MNSOFT\Update Center\PATH",
                @"Software\M&Soft\UpdateCenter\PATH",
                @"Software\UpdateCenter\PATH"
            };
            foreach (var pathKey in giniPathKeys)
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(pathKey);
                key?.SetValue("DATA", path, RegistryValueKind.String);
            }
        }
        catch (Exception) { }
        return path;
    }

    /// <summary>
    /// Edits an existing ini in the roaming AppData folder. A missing file is left missing, not
    /// created.
    /// </summary>
    private static void PatchNauStorageFolder(string path)
    {
        try
        {
            string iniPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Navigation Updater", "nau.ini");
            if (!File.Exists(iniPath)) return;

            // "D:\DALVAVEL\" becomes "D:/DALVAVEL". The ini is written with forward slashes and no
            // trailing one.
            string normal = path.TrimEnd('\\').Replace('\\', '/');
            var lines = File.ReadAllLines(iniPath);
            bool changed = false;
            // Every line starting with StorageFolder= (case-insensitive) is replaced, not only the
            // first. All other lines are kept as read.
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith("StorageFolder=", StringComparison.OrdinalIgnoreCase))
                    continue;
                lines[i] = "StorageFolder=" + normal;
                changed = true;
            }
            // A file with no matching line is not rewritten.
            if (!changed) return;
            // ReadAllLines drops line endings, so rejoining with \n turns CRLF files into LF and
            // adds one final newline. UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(iniPath, string.Join("\n", lines) + "\n",
                new System.Text.UTF8Encoding(false));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Each view is tried separately, so a failure in the 32-bit view, for example from missing
    /// admin rights, does not stop the 64-bit write.
    /// </summary>
    private static void WriteHklmBothViews(string subKey, string valueName, string value)
    {
        // NOTE: 앱(x86/x64)에 따라 32/64-bit 뷰에서 Config를 읽음
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                using var key = baseKey.CreateSubKey(subKey);
                key?.SetValue(valueName, value, RegistryValueKind.String);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Used by ClearGiniMappyCredentials, WriteGiniMappyAccountOnly and WriteGiniMappyRegistry.
    /// Registry key names are case-insensitive, so each USER/user pair opens the same key and its
    /// values are written twice.
    /// </summary>
    private static readonly string[] GiniUserSubKeys =
    {
        @"Software\HYUNDAI MNSOFT\Update Center\USER",
        @"Software\HYUNDAI MNSOFT\Update Center\user",
        @"Software\M&Soft\UpdateCenter\USER",
        @"Software\M&Soft\UpdateCenter\user",
        @"Software\M&Soft\UpdateManager\USER",
        @"Software\M&Soft\SmartConnector",
        @"Software\UpdateCenter\USER",
        @"Software\UpdateCenter\user"
    };
}
