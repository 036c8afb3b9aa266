/*
 * Keeps form state for three jobs: judging an OEM update run from the scene names it recorded,
 * holding the inputs and sent code of one email or SMS verification, and wrapping user32 and
 * kernel32 calls that find, title, move, close and focus windows. Verdict and Path read the same
 * scene list and assume it is in the order the scenes happened. An EmailVerifyBlock validates only
 * after a send has set SentCode, SentEmail and Expire, and Clear ends that session.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

using System.Text.Json;


namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{

    private sealed partial class OemRunResult
    {
        /// <summary>
        /// All three start at DateTime.MinValue until a time is recorded.
        /// </summary>
        public DateTime DoneAt = DateTime.MinValue, CopyStartAt = DateTime.MinValue, CopyEndAt = DateTime.MinValue;
        /// <summary>
        /// Scene names in arrival order with duplicates kept; Verdict compares last positions in
        /// this list, so order matters.
        /// </summary>
        private readonly List<string> _scenes = new();
        public string Car = "";
        public (string text, bool ok) Verdict()
        {
            // FindLastIndex gives -1 when nothing matches, so a missing error or abort never
            // blocks a completion: with completion at index 5, last error at 3 and no abort (-1),
            // the run counts as complete.
            int done = _scenes.FindLastIndex(x => x == "SCENE_UPDATE_DOWNLOAD_COMPLETE");
            int lastERR = _scenes.FindLastIndex(x => x.Contains("ERROR", StringComparison.Ordinal));
            int lastNG = _scenes.FindLastIndex(x => x.Contains("COPY_CANCEL", StringComparison.Ordinal) || x.Contains("DOWNLOAD_ABORT", StringComparison.Ordinal));
            string errName = lastERR >= 0 ? _scenes[lastERR] : "";
            // The notice flag outranks every scene-based result.
            if (NoticeTold) return ("현대 점검으로 못 받음", false);
            // A completed download whose copy was tried but has CopyFinish at 0 is reported as
            // downloaded only, not as success.
            if (done >= 0 && done > lastERR && done > lastNG && CopyTried && CopyFinish == 0)
                return ("받기만 끝남(카드 복사 안 됨)", false);
            if (done >= 0 && done > lastERR && done > lastNG) return ("성공", true);
            // Reached when completion is missing or came before an error or abort; an abort then
            // outranks any error.
            if (lastNG >= 0) return ("중단", false);
            // This also matches SCENE_UPDATE_DOWNLOAD_COMPLETE, because it contains
            // UPDATE_DOWNLOAD.
            int lastActive = _scenes.FindLastIndex(x => x.Contains("UPDATE_DOWNLOAD", StringComparison.Ordinal) || x.Contains("PORTABLE_DEVICE_COPY", StringComparison.Ordinal));
            // An error followed by more download or copy activity means the run went on, so the
            // end is reported as unknown instead of as that error.
            if (errName.Length > 0 && lastActive > lastERR) return ("끝 모름(받거나 복사하다 닫힘)", false);
            // Names the last error scene with its SCENE_ prefix removed.
            if (errName.Length > 0) return ("실패 " + errName.Replace("SCENE_", ""), false);
            if (CopyError > 0) return ("실패 카드 복사 오류", false);
            // With no error scene, any download or copy activity still means an unknown end; with
            // none at all, the window closed before downloading.
            if (Saw("PORTABLE_DEVICE_COPY") || Saw("UPDATE_DOWNLOAD")) return ("끝 모름(받거나 복사하다 닫힘)", false);
            return ("받기 전 닫힘", false);
        }
        public string Path()
        {
            var p = _scenes.Select(x => x.Replace("SCENE_", "")).ToList();
            if (p.Count == 0) return "없음";
            // Longer paths keep the first 3 and last 5 scenes around an ellipsis: 12 scenes become
            // 3 + … + 5 = 9 parts.
            if (p.Count > 8) p = p.Take(3).Append("…").Concat(p.Skip(p.Count - 5)).ToList();
            return string.Join(">", p);
        }
        /// <summary>
        /// Matches SCENE_ followed by at least three uppercase letters, digits or underscores.
        /// </summary>
        private static readonly Regex SceneRe = new(@"SCENE_[A-Z0-9_]{3,}", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 takes the number after mCopyTotalBytes:, group 2 the number after the first
        /// later ", n / " pattern, found lazily.
        /// </summary>
        private static readonly Regex CopyRe = new(@"mCopyTotalBytes:\s*(\d+).*?,\s*\d+\s*/\s*(\d+)", RegexOptions.Compiled);
    }

    /// <summary>
    /// Groups the controls and sent-code state of one verification whose code goes either by email
    /// or by SMS.
    /// </summary>
    private sealed class EmailVerifyBlock
    {
        public TextBox Email;
        /// <summary>이메일 조각 입력. null이면 일반 단일 이메일 TextBox.</summary>
        public EmailInput MailInput;
        /// <summary>문자 전송 채널일 때 휴대폰 번호 입력. null이면 이메일 채널 전용.</summary>
        public TextBox Phone;
        public TextBox Code;
        public Label State;
        /// <summary>코드를 보낼 채널 — 이메일 또는 문자(SMS).</summary>
        public FormMailService.CodeChannel Channel;
        /// <summary>채널에 따라 코드 보낼 대상 입력박스 — 문자면 전화번호, 이메일이면 이메일.</summary>
        public TextBox TargetBox
            => Channel == FormMailService.CodeChannel.Sms && Phone != null ? Phone : Email;
        /// <summary>채널에 따라 보일 입력 블록을 고른다. 아니면 기본 TextBox 블록은 숨긴다.</summary>
        public void ApplyChannelVisibility()
        {
            bool sms = Channel == FormMailService.CodeChannel.Sms;
            // A piece-based email input shows only on the email channel; the wrapper around the
            // plain Email box shows for SMS or when no piece input exists.
            if (MailInput != null && !MailInput.IsDisposed) MailInput.Visible = !sms;
            var wrap = UiStyle.LayoutOf(Email);
            if (wrap != null && !wrap.IsDisposed) wrap.Visible = sms || MailInput == null;
        }
        /// <summary>
        /// Stays card verification unless a caller sets another purpose.
        /// </summary>
        public FormMailService.CodePurpose Purpose = FormMailService.CodePurpose.CardVerify;
        /// <summary>
        /// SentCode stays null until a code is sent; on SMS, SentEmail must hold the phone number,
        /// since IsValid compares it with the Phone box.
        /// </summary>
        public string SentCode, SentEmail;
        // 입력값 정규화: 이메일은 trim, 문자(SMS)는 숫자만.
        private static string Norm(string v, FormMailService.CodeChannel ch)
            => ch == FormMailService.CodeChannel.Sms
                ? new string((v ?? "").Where(char.IsDigit).ToArray())
                : (v ?? "").Trim();
        /// <summary>
        /// Compared with local DateTime.Now, so it must be set in local time.
        /// </summary>
        public DateTime Expire;
        /// <summary>이 인증 세션 기록 1회만 남기려는 표식. Clear()에서 지워준다.</summary>
        public bool LoggedVerified;
        /// <summary>
        /// All checks must hold: a code was sent, now is not past Expire, the trimmed code matches
        /// exactly including case, and the current target equals the one sent to after Norm,
        /// ignoring case, so editing the target after sending invalidates the code. On SMS, "12-34"
        /// sent and "1234" typed both reduce to 1234 and match.
        /// </summary>
        public bool IsValid() => SentCode != null && DateTime.Now <= Expire
            && Code.Text.Trim() == SentCode
            && string.Equals(Norm(TargetBox.Text, Channel), Norm(SentEmail, Channel), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Phone, Channel, Purpose and Expire are kept; with SentCode null, IsValid stays false
        /// until the next send.
        /// </summary>
        public void Clear()
        {
            Email.Clear(); Code.Clear(); State.Text = ""; MailInput?.Clear();
            SentCode = null; SentEmail = null; LoggedVerified = false;
        }
    }

    /// <summary>
    /// P/Invoke declarations plus two helpers; the helpers ignore the Win32 return values.
    /// </summary>
    private static class Win
    {
        public const int WM_CLOSE = 0x10;
        /// <summary>
        /// Flags for SetWindowPos; with HWND_BOTTOM they drop a window to the bottom of the z-order
        /// without resizing, moving or activating it.
        /// </summary>
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x0010;
        public static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        public const int SW_MINIMIZE = 6, SW_RESTORE = 9;
        /// <summary>
        /// Virtual-key codes for Ctrl and W; KEYEVENTF_KEYUP releases a key sent through
        /// keybd_event.
        /// </summary>
        public const byte VK_CONTROL = 0x11, VK_W = 0x57;
        public const uint KEYEVENTF_KEYUP = 2;
        public delegate bool EnumProc(IntPtr h, IntPtr p);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr h, System.Text.StringBuilder s, int n);
        [DllImport("user32.dll")] public static extern int GetWindowTextLength(IntPtr h);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr p);
        [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr p);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern int GetDlgCtrlID(IntPtr h);
        /// <summary>
        /// This overload returns the thread id and writes the process id to pid; the IntPtr
        /// overload below passes no pid buffer and is used for the thread id alone.
        /// </summary>
        [DllImport("user32.dll")] public static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
        [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
        /// <summary>
        /// Private wide-char import used by TitleOf, separate from the public GetWindowText.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")] private static extern int GetWindowTextW(IntPtr h, StringBuilder s, int n);

        public static void ForceForeground(IntPtr h)
        {
            // Any exception is swallowed, so a failed attempt never reaches the caller.
            try
            {
                uint me = GetCurrentThreadId();
                uint other = GetWindowThreadProcessId(h, IntPtr.Zero);
                // Input is attached to the window's thread only around SetForegroundWindow and
                // detached right after; no attach happens when both are the same thread.
                if (other != me) AttachThreadInput(me, other, true);
                SetForegroundWindow(h);
                if (other != me) AttachThreadInput(me, other, false);
            }
            catch { }
        }

        public static string TitleOf(IntPtr h)
        {
            // Titles longer than 127 characters come back cut off, as the 128-slot buffer includes
            // the terminator.
            var s = new StringBuilder(128);
            GetWindowTextW(h, s, s.Capacity);
            return s.ToString();
        }
    }
}
