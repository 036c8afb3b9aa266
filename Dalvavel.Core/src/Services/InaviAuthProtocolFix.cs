using System;
using System.IO;
using Microsoft.Win32;

namespace Dalvavel.Core.Services;

/// <summary>
/// 아이나비 로그인 표를 받는 자리(= twauthmanager 주소 규칙)가 이 PC 에 있는지 확인하고, 없거나
/// 죽은 경로를 가리키고 있으면 고칩니다.
///
/// 왜 이걸 하는가 — 아이나비 로그인 표는 이런 식으로 받습니다: 브라우저가 twauthmanager:// 주소를
/// 열면, 윈도가 이 PC 에 등록된 그 이름의 매니저 프로그램을 불러서 표를 넘깁니다. 그래서 이 자리가
/// 비어 있거나 옛 경로로 남아 있으면 로그인 화면에서 표를 받는 자리가 글자 그대로 비는 겁니다.
/// 그 자리를 여기서 스스로 보장합니다.
/// </summary>
public static class InaviAuthProtocolFix
{
    private const string Scheme = "twauthmanager";
    private const string KeyPath = @"Software\Classes\twauthmanager";
    private const string Title = "URL:Thinkware Auth Manager Protocol";

    public enum Result { NoManager, AlreadyOk, Created, Repaired, Failed, Ok, AlreadyTrusted }

    /// <summary>아이나비 매니저가 이 PC 에 설치돼 있을 때만 심습니다 — 빈 기계에는 안 건드림.</summary>
    public static (Result result, string note) EnsureRegistered(Action<string>? log = null)
    {
        string manager;
        // A failed lookup is handled the same as no manager installed.
        try { manager = ExternalUpdaterService.FindInaviAuthManagerPath(); }
        catch { manager = ""; }
        if (manager.Length == 0 || !File.Exists(manager))
            return (Result.NoManager, "아이나비 매니저가 없어 건너뜀");

        // Both the path and %1 are quoted so spaces survive; Windows puts the opened link in place
        // of %1. For example, C:\Program Files\M\m.exe becomes "C:\Program Files\M\m.exe" "%1".
        string want = $"\"{manager}\" \"%1\"";
        string have = "";
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(KeyPath + @"\shell\open\command");
            have = (k?.GetValue("") as string) ?? "";
        }
        catch { /* 없으면 빈 값 */ }

        // 이미 살아 있는 경로를 가리키면 건드리지 않음 — 설치마다 표시 이름(title)을 다시 쓰지 않도록.
        if (have.Length > 0 && PointsToLivingExe(have))
            return (Result.AlreadyOk, "이미 등록돼 있음");

        try
        {
            using (var k = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                k?.SetValue("", Title);
                // This empty value is what marks the key as a link scheme that browsers can hand
                // to Windows.
                k?.SetValue("URL Protocol", "");
            }
            using (var k = Registry.CurrentUser.CreateSubKey(KeyPath + @"\shell\open\command"))
                k?.SetValue("", want);
        }
        catch (Exception ex)
        {
            log?.Invoke("[아이나비] 로그인 표를 받는 자리를 심지 못했습니다: " + ex.Message);
            return (Result.Failed, ex.Message);
        }

        // A value that was present but failed the check counts as a repair.
        bool wasRepair = have.Length > 0;
        string note = wasRepair ? $"죽은 경로를 고침(전: {Trim(have)})" : "없어서 새로 만듦";
        log?.Invoke("[아이나비] 이 PC 에 아이나비 로그인 표를 받는 자리가 " +
            (wasRepair ? "죽어 있어 고쳤습니다" : "없어서 만들었습니다") +
            " - 매니저 로그인이 안 되던 것이 풀립니다. (" + manager + ")");
        return (wasRepair ? Result.Repaired : Result.Created, note);
    }

    /// <summary>명령줄에서 실제 프로그램 파일 경로만 떼어 보고, 그 파일이 있는지로 판단합니다.</summary>
    private static bool PointsToLivingExe(string command)
    {
        try
        {
            string s = command.Trim();
            if (s.StartsWith("\""))
            {
                int end = s.IndexOf('"', 1);
                // This needs at least one character between the quotes; an unclosed quote counts
                // as dead.
                if (end > 1) return File.Exists(s.Substring(1, end - 1));
                return false;
            }
            int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // An unquoted command is cut at its first ".exe", which must have a name before it.
            if (exe > 0) return File.Exists(s.Substring(0, exe + 4));
            return false;
        }
        catch { return false; }
    }

    private static string Trim(string s) => s.Length > 60 ? s.Substring(0, 60) + "…" : s;
}
