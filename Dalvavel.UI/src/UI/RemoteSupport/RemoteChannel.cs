/*
 * Carries typed messages between two ends over one TCP connection, sealing each with AES-GCM under
 * a key both sides derive from the same session code. SendAsync puts the type byte in front of the
 * payload, encrypts it with a fresh random nonce and writes one length-prefixed frame under a
 * lock. ReceiveAsync reads the length, then the body, checks the bounds and decrypts. The static
 * Build/Read pairs lay out payloads as little-endian int32 fields and UTF-8 text, so each Read
 * must match its Build byte for byte. Both ends must use the same session code or every Decrypt
 * fails its tag check.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvavel.UI.RemoteSupport;

// 지점용 원격지원 채널. 화면·입력 등 메시지를 세션코드에서 유도한 키로 AES-GCM 암호화해 TCP로 주고받는다.
//
// 와이어 포맷 (frame 길이 4바이트 LE):
//   frame   := LenLE(4) | nonce(12) | ciphertext | tag(16)
//   plain   := type(1) | payload
public sealed class RemoteChannel : IDisposable
{
    /// <summary>
    /// Largest length prefix a receiver accepts, 16 MiB, so a bad prefix cannot force a huge
    /// allocation.
    /// </summary>
    private const int MaxFrame = 16 * 1024 * 1024;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly AesGcm _aes;
    /// <summary>
    /// Lets only one frame be written at a time so concurrent senders never interleave the bytes of
    /// two frames on the stream.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public RemoteChannel(TcpClient client, string sessionCode)
    {
        _client = client;
        // Disables Nagle's algorithm so small input frames go out without waiting to be batched.
        _client.NoDelay = true;
        _stream = client.GetStream();
        _aes = new AesGcm(DeriveKey(sessionCode), TagSize);
    }

    private static byte[] DeriveKey(string sessionCode)
    {
        // 세션코드(6자리)에서 AES-256 키를 유도. PBKDF2로 무차별 대입을 늦춘다.
        var salt = Encoding.UTF8.GetBytes("dalvavel-remote-support-v1");
        using var pbkdf2 = new Rfc2898DeriveBytes(sessionCode ?? string.Empty, salt, 100_000, HashAlgorithmName.SHA256);
        // 32 bytes gives an AES-256 key; the fixed salt means both ends get the same key from the
        // same code.
        return pbkdf2.GetBytes(32);
    }

    public async Task SendAsync(RemoteMsg type, byte[] payload, CancellationToken ct = default)
    {
        // A null payload is sent as a frame that carries only the type byte.
        payload ??= Array.Empty<byte>();
        var plain = new byte[1 + payload.Length];
        plain[0] = (byte)type;
        Buffer.BlockCopy(payload, 0, plain, 1, payload.Length);

        // 양쪽이 같은 키를 쓰므로 nonce는 메시지마다 난수로 만든다.
        var nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);

        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        _aes.Encrypt(nonce, plain, cipher, tag);

        // The first 16 bytes hold the 4-byte length prefix and the 12-byte nonce, followed by the
        // ciphertext and then the 16-byte tag; a 10-byte payload gives 11 cipher bytes and a
        // 43-byte frame.
        var frame = new byte[TagSize + cipher.Length + TagSize];
        // The prefix counts only what follows it (nonce, ciphertext and tag), so it is 39 in the
        // example above.
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), NonceSize + cipher.Length + TagSize);
        Buffer.BlockCopy(nonce, 0, frame, 4, NonceSize);
        Buffer.BlockCopy(cipher, 0, frame, 4 + NonceSize, cipher.Length);
        Buffer.BlockCopy(tag, 0, frame, 4 + NonceSize + cipher.Length, TagSize);

        // Encryption runs before the lock is taken; only the write itself is serialized. If ct is
        // cancelled while waiting, nothing is written.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    // 한 프레임을 읽는다. 연결이 닫히면 null.
    public async Task<(RemoteMsg type, byte[] payload)?> ReceiveAsync(CancellationToken ct = default)
    {
        var lenBuf = new byte[4];
        if (!await ReadExactAsync(lenBuf, ct).ConfigureAwait(false)) return null;
        var len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
        // The body must exceed nonce plus tag, 28 bytes, so at least one plaintext byte, the type,
        // is present.
        if (len <= NonceSize + TagSize || len > MaxFrame)
            throw new InvalidDataException($"잘못된 프레임 길이 {len}");

        var buf = new byte[len];
        // A connection that closes partway through a frame also yields null rather than an
        // exception.
        if (!await ReadExactAsync(buf, ct).ConfigureAwait(false)) return null;
        return Decrypt(buf, len);
    }

    private (RemoteMsg type, byte[] payload) Decrypt(byte[] buf, int len)
    {
        var nonce = buf.AsSpan(0, NonceSize);
        var cipherLen = len - NonceSize - TagSize;
        var cipher = buf.AsSpan(NonceSize, cipherLen);
        var tag = buf.AsSpan(NonceSize + cipherLen, TagSize);

        var plain = new byte[cipherLen];
        // Throws a CryptographicException when the tag does not match, for example when the peer
        // used another session code or the bytes were altered.
        _aes.Decrypt(nonce, cipher, tag, plain);
        // The payload is a copy of everything after the type byte and is empty for a type-only
        // frame.
        return ((RemoteMsg)plain[0], plain.AsSpan(1).ToArray());
    }

    private async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await _stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            // A zero-byte read means the peer closed the connection; bytes already read are
            // discarded.
            if (read <= 0) return false;
            offset += read;
        }
        return true;
    }

    public void Dispose()
    {
        // Each step is guarded on its own so a failure in one still lets the rest release their
        // resources.
        try { _aes.Dispose(); } catch { }
        try { _stream.Dispose(); } catch { }
        try { _client.Close(); } catch { }
        try { _sendLock.Dispose(); } catch { }
    }

    // ---- 페이로드 빌더/파서 ----

    public static byte[] BuildHello(int width, int height, string branch)
    {
        var bytes = Encoding.UTF8.GetBytes(branch ?? string.Empty);
        // Layout is width, height, byte count, then the UTF-8 branch text; a two-byte branch gives
        // a 14-byte payload.
        var buf = new byte[12 + bytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(0), width);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(4), height);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(8), bytes.Length);
        Buffer.BlockCopy(bytes, 0, buf, 12, bytes.Length);
        return buf;
    }

    public static (int width, int height, string branch) ReadHello(byte[] p)
    {
        var w = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(0));
        var h = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(4));
        var n = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8));
        // A count that is zero, negative or larger than the bytes present yields an empty branch;
        // the three int32 fields still need at least 12 bytes.
        var branch = n > 0 && 12 + n <= p.Length ? Encoding.UTF8.GetString(p, 12, n) : string.Empty;
        return (w, h, branch);
    }

    public static byte[] BuildInput(RemoteInputKind kind, int a, int b, int c)
    {
        // Fixed 13-byte layout: one kind byte followed by a, b and c as little-endian int32 at
        // offsets 1, 5 and 9.
        var buf = new byte[13];
        buf[0] = (byte)kind;
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(1), a);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(5), b);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(9), c);
        return buf;
    }

    public static (RemoteInputKind kind, int a, int b, int c) ReadInput(byte[] p)
    {
        // Expects at least 13 bytes, the size BuildInput produces.
        return ((RemoteInputKind)p[0],
            BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(1)),
            BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(5)),
            BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(9)));
    }

    // 모니터 목록: count(4) × (값1(4), 값2(4), isPrimary(1)) = 4 + count*9
    public static byte[] BuildMonitors(IReadOnlyList<(int, int, bool)> monitors)
    {
        // Two entries give 4 + 2*9 = 22 bytes.
        var buf = new byte[4 + monitors.Count * 9];
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(0), monitors.Count);
        var offset = 4;
        foreach (var m in monitors)
        {
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(offset), m.Item1);
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(offset + 4), m.Item2);
            buf[offset + 8] = (byte)(m.Item3 ? 1 : 0);
            offset += 9;
        }
        return buf;
    }

    public static List<(int, int, bool)> ReadMonitors(byte[] p)
    {
        var list = new List<(int, int, bool)>();
        if (p.Length < 4) return list;
        var count = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(0));
        var offset = 4;
        // Stops at the stated count or when fewer than 9 bytes remain, so a truncated payload
        // yields only its complete entries; any flag byte other than 1 reads as false.
        for (var i = 0; i < count && offset + 9 <= p.Length; i++, offset += 9)
        {
            list.Add((BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(offset)),
                BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(offset + 4)),
                p[offset + 8] == 1));
        }
        return list;
    }

    public static byte[] BuildIndex(int index)
    {
        var buf = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buf, index);
        return buf;
    }

    /// <summary>
    /// A payload shorter than 4 bytes reads as index 0.
    /// </summary>
    public static int ReadIndex(byte[] p) => p.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(0)) : 0;

    public static byte[] BuildText(string text) => Encoding.UTF8.GetBytes(text ?? string.Empty);
    public static string ReadText(byte[] p) => p == null || p.Length == 0 ? string.Empty : Encoding.UTF8.GetString(p);
    /// <summary>
    /// The upper bound is exclusive, so the code is always a six-digit number from 100000 to
    /// 999999.
    /// </summary>
    public static string NewSessionCode() => RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
}
