/*
 * Defines the codes of a remote-support protocol: message types, relay roles, input event kinds,
 * host capabilities, restart reasons and fixed commands. Three of the six enums are byte-backed,
 * so each of their codes fits in a single byte.
 */
using System;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvavel.UI.RemoteSupport;

/// <summary>
/// Values run without gaps from 0x01 to 0x19, and each one is distinct.
/// </summary>
public enum RemoteMsg : byte
{
    Hello      = 0x01,
    Accepted   = 0x02,
    Tiles      = 0x03,
    Cursor     = 0x04,
    Input      = 0x05,
    WantFull   = 0x06,
    Bye        = 0x07,
    Ping       = 0x08,
    Pong       = 0x09,
    Monitors   = 0x0A,
    SelectMonitor = 0x0B,
    FileBegin  = 0x0C,
    FileChunk  = 0x0D,
    FileEnd    = 0x0E,
    FileNotice = 0x0F,
    Command    = 0x10,
    Rebooting  = 0x11,
    HostCaps   = 0x12,
    FileRequest = 0x13,
    EndSession = 0x14,
    Standalone = 0x15,
    ClipText   = 0x16,
    DirList    = 0x17,
    DirListReply = 0x18,
    FileFetch  = 0x19,
}

/// <summary>What the host agent can do.</summary>
[Flags]
public enum HostCapFlags { None = 0, AutoLogon = 1 }

public enum RelayRole
{
    /// <summary>
    /// Each role is the ASCII code of a letter, so 'H' is 72 and 'V' is 86, though the enum itself
    /// stays int-backed.
    /// </summary>
    Host   = (byte)'H',
    Viewer = (byte)'V',
}

public enum RemoteInputKind : byte
{
    MouseMove  = 1,
    MouseDown  = 2,
    MouseUp    = 3,
    MouseWheel = 4,
    KeyDown    = 5,
    KeyUp      = 6,
}

/// <summary>Why a restart was ordered.</summary>
public enum RestartReason : byte
{
    Reboot = 0,
    AppUpdate = 1,
    AppExit = 2,
}

/// <summary>Fixed visitor commands.</summary>
public enum RemoteCommand
{
    CtrlAltDel = 1,
    TaskManager = 2,
    AltTab = 3,
    AltF4 = 4,
    WinKey = 5,
    WinD = 6,
    LockScreen = 7,
    ExplorerRestart = 8,
    Reboot = 9,
    Shutdown = 10,
    AutoLogonSetup = 11,
    CoverScreenOn = 12,
    CoverScreenOff = 13,
    BlockInputOn = 14,
    BlockInputOff = 15,
}
