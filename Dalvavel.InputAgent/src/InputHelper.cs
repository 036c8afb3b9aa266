using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Dalvavel.InputAgent;

/// <summary>
/// 사용자 세션의 입력 도우미. 원격지원 입력을 SendInput/SetCursorPos 로 되살리고, 화면 요청에는 grabScreen() 바이트로 답한다.
/// </summary>
/// <remarks>
/// Nothing in the tree says how the UI reaches the helper, so this is a named pipe named after the service
/// (AgentEntry.SvcName) with a plain length-prefixed frame: LenLE(4) | type(1) | payload, Len counting
/// type + payload. Type values are RemoteMsg's and the input payload is RemoteChannel.BuildInput's
/// kind(1) | a | b | c (int32 LE). Input (0x05) is replayed; WantFull (0x06) is answered with Tiles (0x03)
/// carrying the grabbed bytes. Other types are ignored. The pipe keeps the default ACL.
/// </remarks>
internal static class InputHelper
{
    // RemoteMsg 중 여기서 쓰는 것만 — UI 어셈블리는 참조할 수 없다.
    private const byte MsgTiles = 0x03, MsgInput = 0x05, MsgWantFull = 0x06;
    private const int MaxFrame = 16 * 1024 * 1024;

    // RemoteInputKind 와 같은 값. Mouse: a = x, b = y (screen pixels); down/up: c = button (0 left, 1 right,
    // 2 middle); wheel: c = delta. Key: a = virtual-key code.
    private enum Kind : byte { MouseMove = 1, MouseDown = 2, MouseUp = 3, MouseWheel = 4, KeyDown = 5, KeyUp = 6 }

    public static void Run(string[] args, Func<byte[]>? grabScreen) => Serve(AgentEntry.SvcName, grabScreen);

    /// <summary>연결을 하나씩 받아 끊길 때까지 처리한다. 파이프를 못 열면(Mono, 이미 다른 도우미) 조용히 끝난다.</summary>
    internal static void Serve(string pipeName, Func<byte[]>? grabScreen)
    {
        while (true)
        {
            bool connected = false;
            try
            {
                using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
                pipe.WaitForConnection();
                connected = true;
                while (ReadFrame(pipe) is { } f) Handle(pipe, f.Type, f.Payload, grabScreen);
            }
            catch { /* 끊긴 연결은 다음 연결로 넘어간다 */ }
            // A failure before any client connected would only repeat, so the helper ends and the service
            // starts it again later.
            if (!connected) return;
        }
    }

    private static void Handle(Stream s, byte type, byte[] p, Func<byte[]>? grabScreen)
    {
        if (type == MsgInput && p.Length >= 13)
            Replay((Kind)p[0], I32(p, 1), I32(p, 5), I32(p, 9));
        else if (type == MsgWantFull)
        {
            byte[] shot;
            try { shot = grabScreen?.Invoke() ?? Array.Empty<byte>(); } catch { shot = Array.Empty<byte>(); }
            WriteFrame(s, MsgTiles, shot);
        }
    }

    private static void Replay(Kind k, int a, int b, int c)
    {
        try
        {
            switch (k)
            {
                case Kind.MouseMove:
                    SetCursorPos(a, b);
                    break;
                case Kind.MouseDown:
                case Kind.MouseUp:
                    SetCursorPos(a, b);
                    bool down = k == Kind.MouseDown;
                    uint flag = c switch
                    {
                        1 => down ? 0x0008u : 0x0010u, // RIGHTDOWN/UP
                        2 => down ? 0x0020u : 0x0040u, // MIDDLEDOWN/UP
                        _ => down ? 0x0002u : 0x0004u, // LEFTDOWN/UP
                    };
                    Send(new INPUT { type = 0, u = new InputUnion { mi = new MOUSEINPUT { dwFlags = flag } } });
                    break;
                case Kind.MouseWheel:
                    SetCursorPos(a, b);
                    Send(new INPUT { type = 0, u = new InputUnion { mi = new MOUSEINPUT { dwFlags = 0x0800, mouseData = c } } });
                    break;
                case Kind.KeyDown:
                case Kind.KeyUp:
                    Send(new INPUT { type = 1, u = new InputUnion { ki = new KEYBDINPUT { wVk = (ushort)a, dwFlags = k == Kind.KeyUp ? 0x0002u : 0 } } });
                    break;
            }
        }
        catch { /* user32 가 없는 곳(Mono/Linux)이나 막힌 데스크톱 — 입력 하나를 버린다 */ }
    }

    private static void Send(INPUT input) => SendInput(1, new[] { input }, Marshal.SizeOf(typeof(INPUT)));

    // ── 프레임 ──
    private static (byte Type, byte[] Payload)? ReadFrame(Stream s)
    {
        var head = new byte[4];
        if (!ReadExact(s, head)) return null;
        int len = I32(head, 0);
        if (len < 1 || len > MaxFrame) throw new InvalidDataException($"잘못된 프레임 길이 {len}");
        var body = new byte[len];
        if (!ReadExact(s, body)) return null;
        var payload = new byte[len - 1];
        Buffer.BlockCopy(body, 1, payload, 0, payload.Length);
        return (body[0], payload);
    }

    private static void WriteFrame(Stream s, byte type, byte[] payload)
    {
        var frame = new byte[5 + payload.Length];
        int len = 1 + payload.Length;
        frame[0] = (byte)len; frame[1] = (byte)(len >> 8); frame[2] = (byte)(len >> 16); frame[3] = (byte)(len >> 24);
        frame[4] = type;
        Buffer.BlockCopy(payload, 0, frame, 5, payload.Length);
        s.Write(frame, 0, frame.Length);
        s.Flush();
    }

    private static bool ReadExact(Stream s, byte[] buf)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int n = s.Read(buf, off, buf.Length - off);
            if (n <= 0) return false;
            off += n;
        }
        return true;
    }

    private static int I32(byte[] b, int at) => b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24;

    // ── user32 ──
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetCursorPos(int x, int y);
}
