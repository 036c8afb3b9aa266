using System.Text;
using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>Black box card scan and the AVI front/rear split. Without a runnable ffmpeg the split
/// keeps its AVI parts (the fallback), which the tests read back chunk by chunk.</summary>
public class BlackboxTests : IDisposable
{
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "dv-bb-" + Guid.NewGuid().ToString("N"));
    private readonly string _stem = "bb" + Guid.NewGuid().ToString("N").Substring(0, 12);

    public BlackboxTests() => Directory.CreateDirectory(_tmp);

    public void Dispose()
    {
        Directory.Delete(_tmp, true);
        if (Directory.Exists(BlackboxAviSplitter.CacheDir))
            foreach (var d in Directory.GetDirectories(BlackboxAviSplitter.CacheDir, _stem + "*"))
                Directory.Delete(d, true);
    }

    private string Put(string rel, int size = 16)
    {
        var p = Path.Combine(_tmp, "card", rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[size]);
        return p;
    }

    [Fact]
    public void CardScanIdentifiesBrandFindsVideosAndPairsChannels()
    {
        Directory.CreateDirectory(Path.Combine(_tmp, "card", ".twsys"));
        Put("Event/20240817_222415_F.avi"); Put("Event/20240817_222415_R.avi");
        Put("Event/20240817_230000_F.avi", 0);                 // placeholder: no size
        Put("Normal/REC0_20240817_101010.mp4"); Put("Normal/REC1_20240817_101010.mp4");
        Put("Normal/REC2_20240817_111111.mp4");                // numeric channel without a partner
        Put("Normal/index.rim"); Put("Normal/notes.txt");
        Put("System Volume Information/20240817_000000_F.mp4");
        Put("a/b/c/d/park_240901-120000.mp4"); Put("a/b/c/d/e/deep.mp4"); // depth 4 is the last read
        var root = Path.Combine(_tmp, "card") + Path.DirectorySeparatorChar;

        var top = Directory.GetDirectories(root).Select(d => Path.GetFileName(d) + "\\")
            .Concat(Directory.GetFiles(root).Select(Path.GetFileName)).ToList();
        Assert.Equal("팅크웨어(아이나비)", BlackboxCardService.IdentifyBrand(top!));

        var all = new List<BlackboxVideoItem>();
        Assert.Equal(6, BlackboxCardService.ScanVideos(root, all.Add, CancellationToken.None));
        BlackboxCardService.LinkPairs(all);
        var by = all.ToDictionary(v => Path.GetFileNameWithoutExtension(v.FullPath));
        Assert.Equal(6, by.Count);

        var f = by["20240817_222415_F"];
        Assert.Equal(("Event/20240817_222415_F.avi", "이벤트", "전방", 16L), (f.RelPath, f.Kind, f.Channel, f.SizeBytes));
        Assert.Equal(new DateTime(2024, 8, 17, 22, 24, 15), f.Time);
        Assert.Same(by["20240817_222415_R"], f.Pair);
        Assert.Equal(("주행", "전방", "후방"), (by["REC0_20240817_101010"].Kind, by["REC0_20240817_101010"].Channel, by["REC1_20240817_101010"].Channel));
        Assert.Same(by["REC0_20240817_101010"], by["REC1_20240817_101010"].Pair);
        Assert.Equal("", by["REC2_20240817_111111"].Channel);
        Assert.Null(by["REC2_20240817_111111"].Pair);
        var park = by["park_240901-120000"];
        Assert.Equal(("주차", new DateTime(2024, 9, 1, 12, 0, 0)), (park.Kind, park.Time));
    }

    [Fact]
    public void BrandIsReadFromMarkerFilesNamesAndTheFolderSet()
    {
        Assert.Equal("넥시안", BlackboxCardService.IdentifyBrand(new() { "DCIM\\", "backBBinfo.cfg" }));
        Assert.Equal("아이로드", BlackboxCardService.IdentifyBrand(new() { "mot2_20240101.avi" }));
        Assert.Equal("파인뷰", BlackboxCardService.IdentifyBrand(new() { "Setup_FineVu_v2.exe" }));
        var set = new List<string> { "Data\\", "Locker\\", "Manual\\", "Config\\", "Update\\", "Viewer.exe" };
        Assert.Equal("아이로드", BlackboxCardService.IdentifyBrand(set));
        set.Remove("Update\\");
        Assert.Null(BlackboxCardService.IdentifyBrand(set));
    }

    [Fact]
    public void FileNamesGiveChannelsAndTimesOnlyWhenTheyFitAPattern()
    {
        Assert.Equal(("전방", "주행|a_20250624101129"), BlackboxCardService.ReadChannel("A_20250624101129F", "주행"));
        Assert.Equal(("숫자2", "주차|normal_ch"), BlackboxCardService.ReadChannel("NORMAL_CH2", "주차"));
        Assert.Equal(("", ""), BlackboxCardService.ReadChannel("REC3_20240817_101010", "주행")); // channel digit 0..2 only
        Assert.Equal(("", ""), BlackboxCardService.ReadChannel("ABC1_clip", "주행"));            // no date after it

        var three = new[] { "x_F", "x_R", "x_f" }.Select(n =>
        {
            var (ch, key) = BlackboxCardService.ReadChannel(n, "기타");
            return new BlackboxVideoItem { Channel = ch, PairKey = key };
        }).ToList();
        BlackboxCardService.LinkPairs(three);
        Assert.All(three, v => Assert.Null(v.Pair));                // a pair is exactly two

        Assert.Equal(new DateTime(2024, 8, 17, 22, 24, 15), BlackboxCardService.ParseTimeFromName("D20240817222415"));
        Assert.Equal(new DateTime(2024, 8, 17), BlackboxCardService.ParseTimeFromName("20240817_256000")); // bad clock dropped
        Assert.Null(BlackboxCardService.ParseTimeFromName("REC_20241340"));
        Assert.Null(BlackboxCardService.ParseTimeFromName("1240817-222415"));                   // inside a longer number
    }

    // ---- AVI split ---------------------------------------------------------------------------

    private static byte[] U32(uint v) => BitConverter.GetBytes(v);
    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    private static byte[] Chunk(string id, byte[] data) =>
        Cat(Encoding.ASCII.GetBytes(id), U32((uint)data.Length), data, new byte[data.Length & 1]);
    private static byte[] List(string type, params byte[][] parts)
    {
        var body = Cat(parts);
        return Cat(Encoding.ASCII.GetBytes("LIST"), U32((uint)body.Length + 4), Encoding.ASCII.GetBytes(type), body);
    }

    private static byte[] Strl(bool audio)
    {
        var strh = new byte[56];
        Encoding.ASCII.GetBytes(audio ? "auds" : "vidsH264").CopyTo(strh, 0);
        U32(1).CopyTo(strh, 20); U32(audio ? 8000u : 15u).CopyTo(strh, 24);
        byte[] strf;
        if (audio) // WAVEFORMATEX: PCM mono 8 kHz 16 bit, nBlockAlign 2
            strf = Cat(BitConverter.GetBytes((ushort)1), BitConverter.GetBytes((ushort)1), U32(8000), U32(16000),
                       BitConverter.GetBytes((ushort)2), BitConverter.GetBytes((ushort)16), new byte[2]);
        else
        {
            strf = new byte[40];
            U32(40).CopyTo(strf, 0); U32(64).CopyTo(strf, 4); U32(48).CopyTo(strf, 8);
        }
        return List("strl", Chunk("strh", strh), Chunk("strf", strf));
    }

    /// <summary>Video payload: an H.264 start code, IDR (5) on frame 0 else non-IDR (1), then a
    /// fill byte telling stream and frame apart.</summary>
    private static byte[] Frame(int stream, int frame)
    {
        var b = Enumerable.Repeat((byte)(0x40 + stream * 16 + frame), 120).ToArray();
        new byte[] { 0, 0, 0, 1, (byte)(frame == 0 ? 0x65 : 0x41) }.CopyTo(b, 0);
        return b;
    }

    private static readonly byte[] Pcm = Enumerable.Repeat((byte)0x7F, 64).ToArray();

    /// <summary>RIFF/AVI with avih, one strl per stream, movi of the given chunks (null = 37 bytes of
    /// garbage) and an idx1 pointing at them.</summary>
    private string WriteAvi(string name, int videos, bool audio, IEnumerable<(string id, byte[] data)?> movi)
    {
        var avih = new byte[56];
        U32(66666).CopyTo(avih, 0); U32(AviHasIndex).CopyTo(avih, 12);
        U32((uint)(videos + (audio ? 1 : 0))).CopyTo(avih, 24);
        var strls = Enumerable.Range(0, videos).Select(_ => Strl(false)).ToList();
        if (audio) strls.Add(Strl(true));
        var hdrl = List("hdrl", new[] { Chunk("avih", avih) }.Concat(strls).ToArray());

        var body = new List<byte[]>();
        var idx = new List<byte[]>();
        int offset = 4;
        foreach (var c in movi)
        {
            var bytes = c == null ? Enumerable.Repeat((byte)0xEE, 37).ToArray() : Chunk(c.Value.id, c.Value.data);
            if (c != null)
                idx.Add(Cat(Encoding.ASCII.GetBytes(c.Value.id), U32(0x10), U32((uint)offset), U32((uint)c.Value.data.Length)));
            body.Add(bytes);
            offset += bytes.Length;
        }
        var riff = Cat(Encoding.ASCII.GetBytes("AVI "), hdrl, List("movi", body.ToArray()), Chunk("idx1", Cat(idx.ToArray())));
        var path = Path.Combine(_tmp, name + ".avi");
        File.WriteAllBytes(path, Cat(Encoding.ASCII.GetBytes("RIFF"), U32((uint)riff.Length), riff));
        return path;
    }

    private const uint AviHasIndex = 0x10;

    private static IEnumerable<(string id, byte[] data)?> Frames(int videos, bool audio, int count = 4)
    {
        for (int f = 0; f < count; f++)
        {
            for (int s = 0; s < videos; s++) yield return ($"{s:00}dc", Frame(s, f));
            if (audio) yield return ($"{videos:00}wb", Pcm);
        }
    }

    /// <summary>The movi chunks of a written part, and the idx1 flags in order.</summary>
    private static (List<(string id, byte[] data)> chunks, List<uint> keyFlags) ReadPart(string path)
    {
        var b = File.ReadAllBytes(path);
        int at = Encoding.ASCII.GetString(b).IndexOf("movi", StringComparison.Ordinal) + 4;
        var chunks = new List<(string, byte[])>();
        while (Encoding.ASCII.GetString(b, at, 4) != "idx1")
        {
            int size = BitConverter.ToInt32(b, at + 4);
            chunks.Add((Encoding.ASCII.GetString(b, at, 4), b.Skip(at + 8).Take(size).ToArray()));
            at += 8 + size + (size & 1);
        }
        int n = BitConverter.ToInt32(b, at + 4) / 16;
        var flags = Enumerable.Range(0, n).Select(i => BitConverter.ToUInt32(b, at + 8 + i * 16 + 4)).ToList();
        return (chunks, flags);
    }

    /// <summary>(fccType, dwLength) of every strh in a file.</summary>
    private static List<(string type, uint length)> Strh(string path)
    {
        var b = File.ReadAllBytes(path);
        var s = Encoding.ASCII.GetString(b);
        var list = new List<(string, uint)>();
        for (int p = s.IndexOf("strh", StringComparison.Ordinal); p >= 0; p = s.IndexOf("strh", p + 4, StringComparison.Ordinal))
            list.Add((s.Substring(p + 8, 4), BitConverter.ToUInt32(b, p + 8 + 32)));
        return list;
    }

    [Fact]
    public void TwoChannelAviSplitsIntoFrontWithAudioAndRear()
    {
        var src = WriteAvi(_stem, 2, audio: true, Frames(2, true));
        Assert.False(BlackboxAviSplitter.IsEmptyAvi(src));
        Assert.Equal(2, BlackboxCardService.CountVideoTracks(src));
        Assert.True(BlackboxCardService.HasAudio(src));

        var log = new List<string>();
        var split = BlackboxAviSplitter.TrySplit(src, log.Add);
        Assert.NotNull(split);
        var (front, rear, cam3, cam4) = split!.Value;
        Assert.EndsWith(_stem + " (전방).avi", front);
        Assert.EndsWith(_stem + " (후방).avi", rear);
        Assert.Null(cam3); Assert.Null(cam4);

        var (fc, fflags) = ReadPart(front!);
        Assert.Equal(Frames(1, true).Select(c => c!.Value.id), fc.Select(c => c.id));             // 00dc 01wb ...
        Assert.Equal(Enumerable.Range(0, 4).Select(f => Frame(0, f)), fc.Where(c => c.id == "00dc").Select(c => c.data));
        Assert.Equal(new uint[] { 0x10, 0x10, 0, 0x10, 0, 0x10, 0, 0x10 }, fflags);             // IDR and audio are key
        Assert.Equal(new[] { ("vids", 4u), ("auds", 128u) }, Strh(front!));                       // audio counted in blocks
        var (rc, _) = ReadPart(rear!);
        Assert.Equal(Enumerable.Range(0, 4).Select(f => ("00dc", Frame(1, f))), rc.Select(c => (c.id, c.data)));
        Assert.Equal(1, BlackboxCardService.CountVideoTracks(rear!));
        Assert.False(BlackboxCardService.HasAudio(rear!));
        Assert.Equal(4u, BitConverter.ToUInt32(File.ReadAllBytes(rear!), 48));                   // avih.dwTotalFrames
    }

    [Fact]
    public void DamagedMoviIsResyncedAndUnknownStreamsAreDropped()
    {
        var movi = Frames(2, false, 2).ToList();
        movi.Add(null);                                    // garbage between chunks
        movi.Add(("07dc", Frame(7, 0)));                   // a stream the header does not have
        movi.AddRange(Frames(2, false, 4).Skip(4));
        var split = BlackboxAviSplitter.TrySplit(WriteAvi(_stem, 2, false, movi));
        Assert.NotNull(split);
        Assert.Equal(Enumerable.Range(0, 4).Select(f => Frame(0, f)), ReadPart(split!.Value.Front!).chunks.Select(c => c.data));
        Assert.Equal(Enumerable.Range(0, 4).Select(f => Frame(1, f)), ReadPart(split.Value.Rear!).chunks.Select(c => c.data));
    }

    [Fact]
    public void FilesThatCannotBeSplitGiveNull()
    {
        var tiny = Path.Combine(_tmp, "tiny.avi");
        File.WriteAllBytes(tiny, Encoding.ASCII.GetBytes("RIFF...."));
        var text = Path.Combine(_tmp, "text.avi");
        File.WriteAllText(text, new string('x', 4000));
        Assert.Null(BlackboxAviSplitter.TrySplit(tiny));
        Assert.Null(BlackboxAviSplitter.TrySplit(text));
        Assert.Null(BlackboxAviSplitter.TrySplit(WriteAvi(_stem + "one", 1, true, Frames(1, true, 8))));
        var log = new List<string>();
        var rearless = WriteAvi(_stem + "rearless", 2, false, Frames(1, false, 12)); // header says two, data has one
        Assert.Null(BlackboxAviSplitter.TrySplit(rearless, log.Add));
        Assert.Contains(log, l => l.Contains("한쪽 영상이 비어"));
        var empty = WriteAvi(_stem + "empty", 2, true, Array.Empty<(string, byte[])?>());
        using (var fs = File.OpenWrite(empty)) fs.SetLength(fs.Length - 8); // still recording: no idx1 yet
        Assert.True(BlackboxAviSplitter.IsEmptyAvi(empty));
    }
}
