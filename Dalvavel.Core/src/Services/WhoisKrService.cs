using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalvavel.Core.Services;

/// <summary>
/// 설치 위치를 찾은 뒤 '누구네 회선인지'를 확인하는 일.
/// 서버(GeoLite2)는 회선사를 비워 둘 때가 있습니다 - 그 빈칸을
/// 메우는 일인데, 서버로 옮기지 않고 사람들 컴퓨터에서 합니다:
///
///   - KISA(한국인터넷진흥원) 공공 조회(whois.kisa.or.kr, 포트 43번)에 묻습니다.
///   - 인터넷에 연결된 컴퓨터만 답합니다. 안 되면 빈칸이고, 판도를 쓰는 일은
///     멈추지 않습니다 - 부가 정보입니다.
///   - 같은 IP는 한 번만 묻고 기억합니다.
/// </summary>
public static class WhoisKrService
{
    private const string Host = "whois.kisa.or.kr";
    private const int Port = 43;
    private const int TimeoutMs = 6000;
    private static readonly Dictionary<string, (string org, string isp)> Cache = new Dictionary<string, (string, string)>();

    /// <summary>(회사명, 회선사). 못 찾거나 안 붙으면 둘 다 빈칸.</summary>
    public static async Task<(string org, string isp)> LookupAsync(string ip)
    {
        ip = (ip ?? "").Trim();
        if (ip.Length < 7) return ("", "");
        {
            var cachedRef = Cache;
            lock (cachedRef) { if (Cache.TryGetValue(ip, out var c)) return c; }
        }

        var got = ("", "");
        try
        {
            using var tcp = new TcpClient();
            // 연결도 제한 시간을 둡니다 - 연결에서 막히지 않도록
            var connect = tcp.ConnectAsync(Host, Port);
            _ = connect.ContinueWith(x => { _ = x.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
            if (await Task.WhenAny(connect, Task.Delay(TimeoutMs)) != connect) return got;
            await connect;
            using var stream = tcp.GetStream();
            stream.ReadTimeout = TimeoutMs;
            stream.WriteTimeout = TimeoutMs;
            var q = Encoding.UTF8.GetBytes(ip + "\r\n");
            await stream.WriteAsync(q);
            await stream.FlushAsync();

            using var sr = new StreamReader(stream, Encoding.UTF8);
            var raw = await sr.ReadToEndAsync();
            // '# ENGLISH' 아래에는 같은 항목이 영어로 한 번 더 나옵니다 - 한 번만 셉니다
            var e = raw.IndexOf("# ENGLISH", StringComparison.Ordinal);
            if (e > 0) raw = raw[..e];
            // 회사는 '마지막' 기관명에서 읽고, 회선사 칸은 기관명이 둘 이상이며
            // 처음과 마지막이 다를 때만 처음 기관명(회선사)으로 채웁니다.
            var names = AllOf(raw, "기관명");
            var org = LastOf(raw, "기관명");
            var isp = names.Count >= 2 && names[0] != names[names.Count - 1] ? names[0]
                      : names.Count == 1 ? "" : "";
            got = (org, isp);
        }
        catch (Exception)
        {
            // 못 묻음 = 빈칸으로 둡니다. IP 조회는 부가 정보라 판도 쓰기를 멈추지 않습니다
        }

        {
            var cachedRef2 = Cache; lock (cachedRef2) Cache[ip] = got;
        }
        return got;
    }

    /// <summary>'라벨 : 값' 꼴의 줄에서 값을 모두 모읍니다.</summary>
    private static List<string> AllOf(string text, string label)
    {
        var list = new List<string>();
        foreach (Match m in Regex.Matches(text,
            @"^[ \t]*" + label + @"[ \t]*:[ \t]*(.+)$", RegexOptions.Multiline))
            list.Add(m.Groups[1].Value.Trim());
        return list;
    }

    private static string LastOf(string text, string label)
    {
        var list = AllOf(text, label);
        return list.Count == 0 ? "" : list[list.Count - 1];
    }

    /// <summary>회선사 이름을 짧게 - '(주)'와 '주식회사'를 떼고 씁니다.</summary>
    public static string ShortIsp(string org)
    {
        org = (org ?? "").Replace("주식회사", "").Replace("(주)", "").Replace(" ", "").Trim();
        if (org.Length == 0) return "";
        if (org.Contains("헬로비전")) return "LG헬로비전";
        if (org.Contains("스카이라이프")) return "스카이라이프";
        if (org.Contains("딜라이브")) return "딜라이브";
        if (org.Contains("에이치씨엔") || org.Contains("HCN")) return "HCN";
        if (org.Contains("씨엠비") || org.Contains("CMB")) return "CMB";
        if (org.Contains("에스케이텔레콤")) return "SKT";
        if (org.Contains("케이티") || org.Contains("KT")) return "KT";
        if (org.EndsWith("본부장") || org.EndsWith("본부")) return "KT";   // 이름 없이 끝에 본부만 남는 경우
        if (org.Contains("엘지") || org.Contains("LG")) return "LG U+";
        if (org.Contains("에스케이브로드밴드") || org.Contains("SK")) return "SKB";
        if (org.Contains("드림라인")) return "드림라인";
        if (org.Contains("세종텔레콤")) return "세종텔레콤";
        return org.Length <= 10 ? org : org.Substring(0, 10);   // 긴 이름은 잘라서
    }
}
