using System.Runtime.CompilerServices;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI.AdminPanels;

/// <summary>
/// 실시간 전화 채널 다리 — 수신 이름(Feed)과 로그(Log)를 구독자에게 흘려 줌.
/// </summary>
public static class PhoneCallSink
{
    public static Action<string>? OnName;
    public static Action<string>? OnLog;
    /// <summary>
    /// Blank names are dropped and others are trimmed. Subscriber exceptions never reach the
    /// caller.
    /// </summary>
    public static void Feed(string name) { try { if (!string.IsNullOrWhiteSpace(name)) OnName?.Invoke(name.Trim()); } catch { } }
    public static void Log(string msg) { try { OnLog?.Invoke(msg); } catch { } }
}
