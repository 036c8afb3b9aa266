using System.Security.Cryptography;
using System.Text;

namespace Dalvavel.Core.Services;

/// <summary>
/// 휴대폰 OTP (RFC 6238 TOTP: HMAC-SHA1, 30초, 6자리 — Google OTP 앱과 같은 방식).
/// 검증은 호출 측이 넘긴 시각(서버 시계, DatabaseService.GetServerUtcAsync)으로 한다 — PC 시계가
/// 틀어져 있어도 맞게 보려고. 앞뒤 한 칸(±30초)까지 받고, 이미 쓴 칸(last) 이하는 받지 않는다.
/// </summary>
public static class TotpService
{
    const int StepSeconds = 30;
    const int Digits = 6;
    const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>새 열쇠 — bytes 바이트 난수를 base32 로.</summary>
    public static string NewSecret(int bytes)
    {
        var b = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return ToBase32(b);
    }

    /// <summary>앱에 등록하는 주소(QR 내용).</summary>
    public static string OtpAuthUri(string account, string issuer, string secret)
    {
        string label = Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account);
        return $"otpauth://totp/{label}?secret={secret}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={StepSeconds}";
    }

    /// <summary>
    /// 맞으면 그 코드의 칸 번호(유닉스 초 / 30), 틀리거나 이미 쓴 칸이면 -1.
    /// 띄어쓰기·하이픈은 떼고 본다.
    /// </summary>
    public static long Check(string secret, string code, long last, DateTime utc)
    {
        var digits = new string((code ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        if (digits.Length != Digits || !digits.All(char.IsDigit)) return -1;
        byte[] key;
        try { key = FromBase32(secret ?? ""); }
        catch (FormatException) { return -1; }
        if (key.Length == 0) return -1;

        long now = (long)Math.Floor((utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / StepSeconds);
        for (long step = now - 1; step <= now + 1; step++)
        {
            if (step <= last) continue;
            if (Code(key, step) == digits) return step;
        }
        return -1;
    }

    /// <summary>RFC 4226 HOTP 값(6자리 문자열).</summary>
    internal static string Code(byte[] key, long step)
    {
        var counter = new byte[8];
        for (int i = 7; i >= 0; i--) { counter[i] = (byte)(step & 0xff); step >>= 8; }
        using var hmac = new HMACSHA1(key);
        var h = hmac.ComputeHash(counter);
        int o = h[h.Length - 1] & 0x0f;
        int bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (bin % 1_000_000).ToString("D6");
    }

    internal static string ToBase32(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5) { sb.Append(Base32[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(Base32[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    internal static byte[] FromBase32(string s)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in s.ToUpperInvariant())
        {
            if (ch == '=' || ch == ' ') continue;
            int v = Base32.IndexOf(ch);
            if (v < 0) throw new FormatException("base32");
            buffer = (buffer << 5) | v; bits += 5;
            if (bits >= 8) { bytes.Add((byte)((buffer >> (bits - 8)) & 0xff)); bits -= 8; }
        }
        return bytes.ToArray();
    }
}
