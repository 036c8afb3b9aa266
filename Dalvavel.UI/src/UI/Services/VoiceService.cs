using System.IO;
using System.Media;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace Dalvavel.UI.Services;

/// <summary>
/// 안내 목소리 — 프로그램 폴더 voice\ 의 녹음(wav)을 틀거나, 인사말 같은 글을 읽어 준다.
/// 소리를 못 내면 조용히 넘어간다(목소리는 필수가 아니다).
/// </summary>
public class VoiceService
{
    static readonly Random Rng = new();
    SoundPlayer? _player;   // 재생 중에 사라지지 않게 붙잡아 둔다

    /// <summary>
    /// voice\{baseName}.wav 또는 voice\{baseName}_숫자.wav 중 하나를 골라 튼다(기다리지 않음).
    /// 돌려주는 값은 그 녹음의 길이(ms), 틀 것이 없거나 못 틀면 0.
    /// </summary>
    public int PlayBuiltInRandom(string baseName)
    {
        try
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "voice");
            if (!Directory.Exists(dir) || string.IsNullOrEmpty(baseName)) return 0;
            var files = Directory.GetFiles(dir, baseName + "*.wav").Where(f =>
            {
                var rest = Path.GetFileNameWithoutExtension(f).Substring(baseName.Length);
                return rest.Length == 0 || (rest[0] == '_' && rest.Length > 1 && rest.Skip(1).All(char.IsDigit));
            }).ToList();
            if (files.Count == 0) return 0;
            string pick;
            lock (Rng) pick = files[Rng.Next(files.Count)];
            byte[] wav = File.ReadAllBytes(pick);
            int ms = WavMs(wav);
            if (ms <= 0) return 0;
            Play(wav);
            return ms;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// 글을 가장 좋은 목소리로 읽는다 — 먼저 원격지원 서버(host:port)의 목소리 서버에 맡기고,
    /// 거기서 못 받으면 이 PC 의 한국어 목소리(System.Speech)로 읽는다. 다 읽을 때까지 기다린다.
    /// </summary>
    public async Task SpeakBestAsync(string text, string host, int port)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        byte[]? wav = null;
        try { wav = await FetchRemoteAsync(text, host, port); } catch (Exception) { }
        if (wav != null)
        {
            int ms = WavMs(wav);
            if (ms > 0)
            {
                try { Play(wav); await Task.Delay(ms); return; } catch (Exception) { }   // 못 틀면 이 PC 목소리로
            }
        }
        try { await Task.Run(() => SpeakLocal(text)); } catch (Exception) { }   // 이 PC 에 목소리가 없으면 그냥 끝
    }

    // 목소리 서버: 글 한 줄(UTF-8, \n 끝)을 보내면 wav 를 보내고 연결을 닫는다.
    static async Task<byte[]?> FetchRemoteAsync(string text, string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535) return null;
        using var tcp = new TcpClient();
        var connect = tcp.ConnectAsync(host.Trim(), port);
        if (await Task.WhenAny(connect, Task.Delay(3000)) != connect || !tcp.Connected) return null;
        var ns = tcp.GetStream();
        ns.ReadTimeout = 10000;
        var line = Encoding.UTF8.GetBytes(text.Replace('\r', ' ').Replace('\n', ' ') + "\n");
        await ns.WriteAsync(line, 0, line.Length);
        using var ms = new MemoryStream();
        var read = ns.CopyToAsync(ms);
        if (await Task.WhenAny(read, Task.Delay(10000)) != read) return null;
        await read;
        var wav = ms.ToArray();
        // RIFF....WAVE 가 아니면 쓰지 않는다
        return wav.Length > 44 && Encoding.ASCII.GetString(wav, 0, 4) == "RIFF" && Encoding.ASCII.GetString(wav, 8, 4) == "WAVE" ? wav : null;
    }

    // System.Speech 는 윈도우에만 있다 — 따로 떼어 두어 없는 곳에서는 이 함수만 실패한다.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SpeakLocal(string text)
    {
        using var synth = new System.Speech.Synthesis.SpeechSynthesizer();
        var ko = synth.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.Name.StartsWith("ko", StringComparison.OrdinalIgnoreCase));
        if (ko == null) return;   // 한국어 목소리가 없으면 엉뚱한 말로 읽지 않는다
        synth.SelectVoice(ko.VoiceInfo.Name);
        synth.SetOutputToDefaultAudioDevice();
        synth.Speak(text);
    }

    void Play(byte[] wav)
    {
        var p = new SoundPlayer(new MemoryStream(wav));
        p.Play();
        _player = p;
    }

    /// <summary>wav 의 길이(ms) — fmt 의 byteRate 와 data 크기로 센다. 모르면 0.</summary>
    static int WavMs(byte[] wav)
    {
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return 0;
        int byteRate = 0;
        for (int i = 12; i + 8 <= wav.Length;)
        {
            string id = Encoding.ASCII.GetString(wav, i, 4);
            int size = BitConverter.ToInt32(wav, i + 4);
            if (size < 0) return 0;
            if (id == "fmt " && i + 20 <= wav.Length) byteRate = BitConverter.ToInt32(wav, i + 16);
            if (id == "data")
            {
                long bytes = Math.Min(size, wav.Length - i - 8);
                return byteRate > 0 ? (int)(bytes * 1000 / byteRate) : 0;
            }
            i += 8 + size + (size & 1);
        }
        return 0;
    }
}
