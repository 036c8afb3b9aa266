using System.Text;

namespace Dalvavel.Core.Services;

/// <summary>
/// Splits a multi-channel black box recording into one file per camera
/// (front / rear / extra cameras) without re-encoding any video.
///
/// AVI recordings are split by walking their RIFF chunks directly and writing
/// each video track out as its own AVI (the audio stays with the front part),
/// which ffmpeg then re-muxes to MP4. MP4 exports are split by ffmpeg stream
/// mapping, and raw `.rim` streams are cut by the channel id in front of each
/// unit before ffmpeg wraps every channel.
/// </summary>
public static class BlackboxAviSplitter
{
    /// <summary>Split parts are cached in the temp folder.</summary>
    public static string CacheDir => Path.Combine(Path.GetTempPath(), "Dalvavel", "bbsplit");
    /// <summary>
    /// Both flags are 0x10 but live in different fields: this one in avih.dwFlags, the next in each
    /// idx1 entry.
    /// </summary>
    const uint AVIF_HASINDEX = 0x10;
    const uint AVIIF_KEYFRAME = 0x10;

    /// <summary>
    /// Every returned result has Front and Rear set. Cam3 and Cam4 are null when those parts were
    /// not produced.
    /// </summary>
    public readonly record struct SplitResult(string? Front, string? Rear, string? Cam3, string? Cam4);

    /// <summary>
    /// Splits a recording into its video channels, caching the result in the
    /// temp folder so it is only done once. Returns the parts, or null when
    /// the file cannot be split.
    /// </summary>
    public static SplitResult? TrySplit(string path, Action<string>? log = null)
    {
        try
        {
            var fi = new FileInfo(path);
            // Files under 1 KiB are never split. The same 1 KiB floor marks a part as usable
            // throughout.
            if (!fi.Exists || fi.Length < 1024) return null;

            Directory.CreateDirectory(CacheDir);
            CleanOldCache();

            // Dispatch by what is inside the file, not by its name: RIFF is
            // AVI, an "ftyp" box is MP4, and only otherwise does the .rim
            // extension count.
            string kind;
            // ReadWrite sharing lets a recording that another process still holds open for writing
            // be read.
            using (var head = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite))
            {
                var h = new byte[12];
                if (head.Read(h, 0, 12) != 12) return null;
                if (h[0] == 'R' && h[1] == 'I' && h[2] == 'F' && h[3] == 'F') kind = ".avi";
                else if (h[4] == 'f' && h[5] == 't' && h[6] == 'y' && h[7] == 'p') kind = ".mp4";
                else if (path.EndsWith(".rim", StringComparison.OrdinalIgnoreCase)) kind = ".rim";
                else return null;
            }

            var stem = Path.GetFileNameWithoutExtension(path);
            // Keyed on name, size and modification time, so a reused file
            // name never serves stale parts.
            var outDir = Path.Combine(CacheDir,
                $"{stem}_{fi.Length:x}_{fi.LastWriteTimeUtc.Ticks:x}");
            Directory.CreateDirectory(outDir);

            // Parts are written as MP4.
            const string ext = ".mp4";
            var frontPath = Path.Combine(outDir, stem + " (전방)" + ext);
            var rearPath = Path.Combine(outDir, stem + " (후방)" + ext);
            var cam3Path = Path.Combine(outDir, stem + " (카메라3)" + ext);
            var cam4Path = Path.Combine(outDir, stem + " (카메라4)" + ext);
            // Interning maps equal folder paths to one object, so two splits of the same recording
            // in this process run one after the other. A second caller then finds the first one's
            // parts as a cache hit.
            lock (string.Intern(outDir))
            {
                // Front and rear decide a cache hit. Camera 3 and 4 are optional and are picked up
                // by Pack only when they are over 1 KiB.
                if (File.Exists(frontPath) && File.Exists(rearPath) &&
                    new FileInfo(frontPath).Length > 1024 && new FileInfo(rearPath).Length > 1024)
                    return Pack(frontPath, rearPath, cam3Path, cam4Path);

                if (kind == ".mp4")
                    return TrySplitFfmpeg(path, frontPath, rearPath, cam3Path, cam4Path,
                        BlackboxCardService.CountVideoTracks(path), log);
                if (kind == ".rim")
                    return TrySplitRim(path, outDir, frontPath, rearPath, cam3Path, cam4Path, log);
                return SplitAvi(path, outDir, stem, frontPath, rearPath, cam3Path, cam4Path, log);
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("[블랙박스 영상] 가르기 실패: " + ex.Message);
            return null;
        }
    }

    static SplitResult Pack(string front, string rear, string cam3, string cam4)
    {
        bool Ok(string p) => File.Exists(p) && new FileInfo(p).Length > 1024;
        return new(front, rear, Ok(cam3) ? cam3 : null, Ok(cam4) ? cam4 : null);
    }

    static SplitResult? SplitAvi(string path, string dir, string name,
        string frontPath, string rearPath, string cam3Path, string cam4Path, Action<string>? log)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                1 << 20, FileOptions.SequentialScan);
            var hdr = ParseHeader(fs);
            if (hdr == null || hdr.Value.VideoStreams.Count < 2)
            {
                // No usable header: if the movi data still holds two
                // interleaved video channels, let ffmpeg split the file.
                if (ProbeVideoChannels(path) >= 2)
                    return TrySplitFfmpeg(path, frontPath, rearPath, cam3Path, cam4Path, 2, log);
                return null;
            }

            var h = (Header)hdr;
            int v0 = h.VideoStreams[0], v1 = h.VideoStreams[1], audio = h.AudioStream ?? -1;
            log?.Invoke("[블랙박스 영상] 전방·후방을 두 파일로 가르는 중입니다…");

            // Third and fourth video channels, when present, get their own parts.
            int v2 = h.VideoStreams.Count > 2 ? h.VideoStreams[2] : -1;
            int v3 = h.VideoStreams.Count > 3 ? h.VideoStreams[3] : -1;

            var tmpF = Path.Combine(dir, "f_tmp.avi");
            var tmpR = Path.Combine(dir, "r_tmp.avi");
            var tmp3 = Path.Combine(dir, "c3_tmp.avi");
            var tmp4 = Path.Combine(dir, "c4_tmp.avi");
            // Strl order fixes the output stream numbers: video is stream 0 and audio stream 1,
            // which matches the WriteChunk calls below.
            using var wf = new AviWriter(tmpF, h.AvihRaw,
                audio >= 0 ? new[] { h.StrlRaw[v0], h.StrlRaw[audio] }
                           : new[] { h.StrlRaw[v0] });
            using var wr = new AviWriter(tmpR, h.AvihRaw, new[] { h.StrlRaw[v1] });
            using var w3 = v2 >= 0 ? new AviWriter(tmp3, h.AvihRaw, new[] { h.StrlRaw[v2] }) : null;
            using var w4 = v3 >= 0 ? new AviWriter(tmp4, h.AvihRaw, new[] { h.StrlRaw[v3] }) : null;
            long at = h.MoviDataStart;
            long len = fs.Length;
            var chunkHdr = new byte[8];
            var payload = new byte[1 << 20];
            int total = 0;
            while (at + 8 <= len)
            {
                fs.Position = at;
                if (fs.Read(chunkHdr, 0, 8) < 8) break;
                uint size = BitConverter.ToUInt32(chunkHdr, 4);
                if (IsFourCc(chunkHdr, "LIST") || IsFourCc(chunkHdr, "RIFF"))
                {
                    // Descending instead of skipping walks into "rec " lists and into later RIFF
                    // segments of large recordings. The 12 bytes are the header plus the list
                    // type.
                    at += 12; // nested list header: descend into it
                    continue;
                }
                if (IsFourCc(chunkHdr, "idx1") || IsFourCc(chunkHdr, "JUNK") ||
                    chunkHdr[0] == 'i' && chunkHdr[1] == 'x') // ix## sub-index
                {
                    at += 8 + size + (size & 1);
                    continue;
                }
                int stream = StreamNo(chunkHdr);
                if (stream < 0 || size > 100 * 1024 * 1024 || at + 8 + size > len)
                {
                    // Not a data chunk: in an unfinished file the tail can be
                    // garbage - resync on the next plausible chunk header.
                    long re = Resync(fs, at + 1, len);
                    if (re < 0) break;
                    at = re;
                    continue;
                }

                string tag = Encoding.ASCII.GetString(chunkHdr, 2, 2);
                // Absent channels are -1, and stream is never negative here, so they never match.
                if (stream != v0 && stream != v1 && stream != v2 && stream != v3
                    && stream != audio)
                {
                    at += 8 + size + (size & 1);
                    continue; // unknown stream: dropped rather than guessed
                }
                // The buffer only grows, and the 100 MiB check above bounds it.
                if (size > (uint)payload.Length) payload = new byte[size];
                if (fs.Read(payload, 0, (int)size) != size) break;
                // Every video chunk is renumbered to stream 0 of its own output. Only audio keeps
                // a second stream, in the front part.
                if (stream == v0) wf.WriteChunk(0, tag, payload, (int)size, IsH264KeyFrame(payload, (int)size));
                else if (stream == v1) wr.WriteChunk(0, tag, payload, (int)size, IsH264KeyFrame(payload, (int)size));
                else if (stream == v2) w3!.WriteChunk(0, tag, payload, (int)size, IsH264KeyFrame(payload, (int)size));
                else if (stream == v3) w4!.WriteChunk(0, tag, payload, (int)size, IsH264KeyFrame(payload, (int)size));
                else wf.WriteChunk(1, tag, payload, (int)size, keyFrame: true); // audio
                total++;
                at += 8 + size + (size & 1);
            }

            // Front and rear both need frames. Otherwise every part is dropped, and Dispose before
            // Delete is needed because the writers still hold the files open.
            if (wf.VideoFrames == 0 || wr.VideoFrames == 0)
            {
                wf.Dispose(); wr.Dispose(); w3?.Dispose(); w4?.Dispose();
                try { File.Delete(tmpF); File.Delete(tmpR); File.Delete(tmp3); File.Delete(tmp4); }
                catch { /* cosmetic cleanup */ }
                log?.Invoke("[블랙박스 영상] 가르기 실패 - 한쪽 영상이 비어 있습니다.");
                return null;
            }
            wf.Finish();
            wr.Finish();
            // Extra parts are only finished when they got frames. The rest are truncated by
            // Dispose and deleted later.
            bool got3 = w3 != null && w3.VideoFrames > 0;
            bool got4 = w4 != null && w4.VideoFrames > 0;
            if (got3) w3!.Finish();
            if (got4) w4!.Finish();
            wf.Dispose(); wr.Dispose(); w3?.Dispose(); w4?.Dispose();
            log?.Invoke($"[블랙박스 영상] 갈랐습니다 - 전방 {wf.VideoFrames}장 · 후방 {wr.VideoFrames}장"
                        + (got3 || got4 ? $" · 카메라 {2 + (got3 ? 1 : 0) + (got4 ? 1 : 0)}개" : "")
                        + $" (청크 {total}개).");

            // Re-mux each part with ffmpeg so its index is rebuilt from the
            // actual pictures; the video is only copied.
            var ff = BlackboxCardService.EnsureFfmpegAsync(log).GetAwaiter().GetResult();
            if (ff != null && RemuxFile(ff, tmpF, frontPath) && RemuxFile(ff, tmpR, rearPath))
            {
                // cam3/cam4 are simply absent when their channel did not
                // rebuild.
                var c3 = got3 && RemuxFile(ff, tmp3, cam3Path) ? cam3Path : null;
                var c4 = got4 && RemuxFile(ff, tmp4, cam4Path) ? cam4Path : null;
                try { File.Delete(tmpF); File.Delete(tmpR); File.Delete(tmp3); File.Delete(tmp4); }
                catch { /* cosmetic cleanup */ }
                return new SplitResult(frontPath, rearPath, c3, c4);
            }
            // Fallback: keep the AVI parts rather than nothing at all.
            var f = Path.Combine(dir, name + " (전방).avi");
            var r = Path.Combine(dir, name + " (후방).avi");
            File.Move(tmpF, f, true);
            File.Move(tmpR, r, true);
            try { File.Delete(tmp3); File.Delete(tmp4); } catch { /* cosmetic cleanup */ }
            return new SplitResult(f, r, null, null);
        }
        catch (Exception ex)
        {
            log?.Invoke("[블랙박스 영상] 가르기 실패: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Splits with ffmpeg: video streams 0:v:0…0:v:3 go to the front, rear and
    /// extra camera parts without re-encoding, and the front part keeps the
    /// first audio track as AAC. Extra camera parts are optional.
    /// </summary>
    static SplitResult? TrySplitFfmpeg(string src, string frontPath, string rearPath,
        string cam3Path, string cam4Path, int vTracks, Action<string>? log)
    {
        var ff = BlackboxCardService.EnsureFfmpegAsync(log).GetAwaiter().GetResult();
        if (ff == null) return null;
        log?.Invoke("[블랙박스 영상] 전방·후방을 두 파일로 가르는 중입니다…");

        // Split to .part.mp4 first and only rename on success: a broken part
        // would otherwise be mistaken for a finished cache hit.
        var tmpF = frontPath + ".part.mp4";
        var tmpR = rearPath + ".part.mp4";
        var tmp3 = cam3Path + ".part.mp4";
        var tmp4 = cam4Path + ".part.mp4";
        // The "?" makes the audio map optional, so recordings without audio still split. Options
        // placed before each output file apply to that output only.
        var args = $"-hide_banner -loglevel error -y -i \"{src}\" " +
                   $"-map 0:v:0 -map 0:a:0? -c:v copy -c:a aac -b:a 96k \"{tmpF}\" " +
                   $"-map 0:v:1 -c copy \"{tmpR}\"";
        // Extra outputs are only mapped when the tracks exist, because a non-optional map of a
        // missing stream fails the whole run.
        if (vTracks >= 3) args += $" -map 0:v:2 -c copy \"{tmp3}\"";
        if (vTracks >= 4) args += $" -map 0:v:3 -c copy \"{tmp4}\"";
        var psi = new System.Diagnostics.ProcessStartInfo(ff)
        {
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using var proc = System.Diagnostics.Process.Start(psi);
        if (proc == null) return null;
        // Stderr is drained while waiting, so ffmpeg cannot block on a full pipe and run into the
        // timeout.
        var errTask = proc.StandardError.ReadToEndAsync();
        if (!proc.WaitForExit(180 * 1000))
        {
            try { proc.Kill(); } catch { /* best effort */ }
            log?.Invoke("[블랙박스 영상] 가르기가 너무 오래 걸려 멈췄습니다.");
            return null;
        }
        var err = errTask.GetAwaiter().GetResult();
        if (proc.ExitCode != 0 || !File.Exists(tmpF) || new FileInfo(tmpF).Length < 1024
            || !File.Exists(tmpR) || new FileInfo(tmpR).Length < 1024)
        {
            try { File.Delete(tmpF); File.Delete(tmpR); File.Delete(tmp3); File.Delete(tmp4); }
            catch { /* cosmetic cleanup */ }
            var tail = err.Length > 200 ? err[^200..] : err;
            log?.Invoke("[블랙박스 영상] 가르기 실패: " + tail);
            return null;
        }
        File.Move(tmpF, frontPath, true);
        File.Move(tmpR, rearPath, true);
        string? c3 = null, c4 = null;
        if (File.Exists(tmp3) && new FileInfo(tmp3).Length > 1024) { File.Move(tmp3, cam3Path, true); c3 = cam3Path; }
        else { try { File.Delete(tmp3); } catch { /* cosmetic cleanup */ } }
        if (File.Exists(tmp4) && new FileInfo(tmp4).Length > 1024) { File.Move(tmp4, cam4Path, true); c4 = cam4Path; }
        else { try { File.Delete(tmp4); } catch { /* cosmetic cleanup */ } }
        log?.Invoke("[블랙박스 영상] 갈랐습니다.");
        return new SplitResult(frontPath, rearPath, c3, c4);
    }

    /// <summary>
    /// Splits a `.rim` recording: a raw H.264 stream in which every unit's
    /// start code is preceded by a small channel id. The file is scanned in
    /// 8 MiB windows overlapping by 64 bytes, so a multi-GB recording is never
    /// held in memory. Each unit is copied into a raw stream for its channel,
    /// the channels with real volume are kept, and ffmpeg wraps each into MP4.
    /// </summary>
    static SplitResult? TrySplitRim(string src, string dir, string frontPath, string rearPath,
        string cam3Path, string cam4Path, Action<string>? log)
    {
        var ff = BlackboxCardService.EnsureFfmpegAsync(log).GetAwaiter().GetResult();
        bool Wrap(string raw, string outPath)
        {
            // The raw stream carries no container timing, so the frame rate
            // is given as 15. ffmpeg writes a part file that becomes outPath only when it ends
            // well, so a cut-off file is never taken for a finished one.
            var part = outPath + ".part.mp4";
            var psi = new System.Diagnostics.ProcessStartInfo(ff!)
            {
                Arguments = $"-hide_banner -loglevel error -y -r 15 -f h264 -i \"{raw}\" -c copy \"{part}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return false;
            var errTask = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(300 * 1000))
            {
                try { proc.Kill(); } catch { /* best effort */ }
                try { File.Delete(part); } catch { /* best effort */ }
                return false;
            }
            errTask.GetAwaiter().GetResult();
            if (proc.ExitCode != 0 || !File.Exists(part))
            {
                try { File.Delete(part); } catch { /* best effort */ }
                return false;
            }
            File.Move(part, outPath, true);
            return true;
        }
        if (ff == null) return null;
        var src_size_gb_rim = new FileInfo(src).Length / 1073741824.0;
        log?.Invoke(src_size_gb_rim >= 0.5
            ? $"[블랙박스 영상] 전용 형식(rim)에서 영상을 꺼내는 중입니다… (파일 {src_size_gb_rim:0.0}GB - 몇 분 걸립니다)"
            : "[블랙박스 영상] 전용 형식(rim)에서 영상을 꺼내는 중입니다…");

        var hits = new List<(long pos, byte id)>();
        List<byte> keep;
        using (var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                   1 << 20, FileOptions.SequentialScan))
        {
            var buf = new byte[8 << 20];
            long at = 0;
            int lastPct = 0;
            while (at < fs.Length)
            {
                int pct = (int)(at * 100 / fs.Length);
                // Progress is logged in steps of 25. For example, 53% is logged as 50.
                if (pct >= lastPct + 25) { lastPct = pct - pct % 25; log?.Invoke($"[블랙박스 영상] 카드에서 읽는 중… {lastPct}%"); }
                fs.Position = at;
                int n = fs.Read(buf, 0, buf.Length);
                if (n < 32) break;
                // Scanning starts at 24 because the checks below read back up to 24 bytes before a
                // start code.
                for (int i = 24; i < n - 5; i++)
                {
                    if (buf[i] != 0 || buf[i + 1] != 0 || buf[i + 2] != 0 || buf[i + 3] != 1) continue;
                    // The channel id (1..15) sits 21 bytes before the start
                    // code, with zero bytes 24 and 22 bytes before it.
                    byte id = buf[i - 21];
                    if (id is >= 1 and <= 15
                        && buf[i - 24] == 0 && buf[i - 22] == 0)
                        hits.Add((at + i, id));
                    // This, together with the loop step, jumps past the whole 4-byte start code.
                    i += 3;
                }
                // Each window overlaps the previous by 64 bytes, so a start code near the edge is
                // seen with its 24-byte prefix. Codes in the overlap can be found twice, and the
                // GroupBy below removes those duplicates.
                at += n - 64;
                // A short read means the end of the file was reached.
                if (n < buf.Length) break;
            }

            // Fewer than 10 tagged units is taken as not a readable rim stream.
            if (hits.Count < 10)
            {
                log?.Invoke("[블랙박스 영상] rim 기록을 못 읽었습니다.");
                return null;
            }
            hits = hits.GroupBy(r => r.pos).Select(g => g.First()).OrderBy(r => r.pos).ToList();

            // Each unit runs up to 24 bytes before the next one. Keep the ids
            // with real volume: at least a twentieth of the largest, at most four.
            var sizes = new Dictionary<byte, long>();
            for (int i = 0; i < hits.Count; i++)
            {
                // The next unit's 24-byte prefix belongs to that unit. The last unit runs to the
                // end of the file but at most 2 MiB.
                long end = i + 1 < hits.Count ? hits[i + 1].pos - 24 : Math.Min(fs.Length, hits[i].pos + (2 << 20));
                sizes[hits[i].id] = (sizes.TryGetValue(hits[i].id, out var s) ? s : 0) + (end - hits[i].pos);
            }
            var ordered = sizes.OrderByDescending(kv => kv.Value).ToList();
            // For example, with a largest channel of 40 MB, channels of 2 MB or more are kept.
            // Since the list is ordered by volume, keep[0] is the largest.
            keep = ordered.Where(kv => kv.Value >= ordered[0].Value / 20).Take(4).Select(kv => kv.Key).ToList();
            if (keep.Count < 2)
            {
                log?.Invoke("[블랙박스 영상] rim 안에서 채널 둘을 못 갈랐습니다.");
                return null;
            }

            log?.Invoke("[블랙박스 영상] 꺼낸 조각을 채널별로 담는 중…");
            var files = new Dictionary<byte, string>();
            var streams = new Dictionary<byte, FileStream>();
            for (int i = 0; i < keep.Count; i++)
            {
                // Files are numbered by keep order, so ch{i} later fills lane i.
                var p = Path.Combine(dir, $"ch{i}.h264");
                files[keep[i]] = p;
                streams[keep[i]] = new FileStream(p, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
            }
            try
            {
                var copyBuf = new byte[1 << 20];
                for (int i = 0; i < hits.Count; i++)
                {
                    if (!streams.TryGetValue(hits[i].id, out var ch)) continue;
                    // This uses the same end rule as the sizing pass. Copying starts at the start
                    // code, so the channel prefix never reaches the raw stream.
                    long end = i + 1 < hits.Count ? hits[i + 1].pos - 24 : Math.Min(fs.Length, hits[i].pos + (2 << 20));
                    fs.Position = hits[i].pos;
                    long remain = end - hits[i].pos;
                    while (remain > 0)
                    {
                        int n = fs.Read(copyBuf, 0, (int)Math.Min(copyBuf.Length, remain));
                        if (n <= 0) break;
                        ch.Write(copyBuf, 0, n);
                        remain -= n;
                    }
                }
            }
            finally { foreach (var s in streams.Values) s.Dispose(); }
        }

        // Channels fill the lanes by volume: the largest becomes the front,
        // the next the rear, the rest the extra cameras.
        var lanes = new[] { frontPath, rearPath, cam3Path, cam4Path };
        var vid = new string?[4];
        for (int i = 0; i < keep.Count && i < 4; i++)
        {
            var raw = Path.Combine(dir, $"ch{i}.h264");
            if (Wrap(raw, lanes[i]) && File.Exists(lanes[i]) && new FileInfo(lanes[i]).Length > 1024)
                vid[i] = lanes[i];
            try { File.Delete(raw); } catch { /* cosmetic cleanup */ }
        }
        // Front and rear are required. A camera 3/4 lane that failed to wrap is simply left null.
        if (vid[0] == null || vid[1] == null)
        {
            log?.Invoke("[블랙박스 영상] rim 담기 실패.");
            return null;
        }
        log?.Invoke("[블랙박스 영상] 꺼냈습니다 - 채널 " + vid.Count(m => m != null) + "개.");
        return new SplitResult(vid[0], vid[1], vid[2], vid[3]);
    }

    /// <summary>
    /// Re-muxes a video file to MP4 (video copied, audio as AAC) so the frame
    /// index is rebuilt from the actual pictures and seeking lands on the
    /// right frames. The result is cached in the temp folder like a split
    /// part. Returns null when ffmpeg is unavailable or fails.
    /// </summary>
    public static string? RemuxToMp4(string path, Action<string>? log = null)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return null;
            Directory.CreateDirectory(CacheDir);
            var stem = Path.GetFileNameWithoutExtension(path);
            // This uses the same cache key as TrySplit, so the converted file sits beside that
            // recording's split parts.
            var outDir = Path.Combine(CacheDir, $"{stem}_{fi.Length:x}_{fi.LastWriteTimeUtc.Ticks:x}");
            Directory.CreateDirectory(outDir);
            var outPath = Path.Combine(outDir, stem + " (변환).mp4");
            if (File.Exists(outPath) && new FileInfo(outPath).Length > 1024) return outPath;
            var ff = BlackboxCardService.EnsureFfmpegAsync(log).GetAwaiter().GetResult();
            if (ff == null) return null;
            return RemuxFile(ff, path, outPath) ? outPath : null;
        }
        catch { return null; }
    }

    static bool RemuxFile(string ff, string src, string dst)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(ff)
            {
                Arguments = "-hide_banner -loglevel error -y -i \"" + src
                    + "\" -map 0:v:0 -map 0:a:0? -c:v copy -c:a aac -b:a 96k \""
                    + dst + ".part.mp4\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return false;
            var err = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(180 * 1000))
            {
                try { proc.Kill(); } catch { /* best effort */ }
                return false;
            }
            err.GetAwaiter().GetResult();
            if (proc.ExitCode != 0 || !File.Exists(dst + ".part.mp4")
                || new FileInfo(dst + ".part.mp4").Length < 1024)
            {
                try { File.Delete(dst + ".part.mp4"); } catch { /* best effort */ }
                return false;
            }
            File.Move(dst + ".part.mp4", dst, true);
            return true;
        }
        catch { return false; }
    }

    static void CleanOldCache()
    {
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(CacheDir))
            {
                // Folders untouched for a week are removed.
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) > TimeSpan.FromDays(7))
                {
                    try { Directory.Delete(dir, true); } catch { /* in use */ }
                }
            }
        }
        catch { /* cosmetic */ }
    }

    /// <summary>True when the AVI carries a header but no movie data yet.</summary>
    public static bool IsEmptyAvi(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var h = ParseHeader(fs);
            // Not even one chunk header fits after the movi fourcc.
            return h != null && h.Value.MoviDataStart + 8 > fs.Length;
        }
        catch { return false; }
    }

    /// <summary>
    /// Counts the video channels recorded in a RIFF/AVI file by walking the
    /// start of its `movi` data (at most 8 MiB and 1500 chunks). A stream
    /// number counts as a channel once it has 3 video chunks, so a few stray
    /// chunks do not read as a second channel; the walk stops as soon as two
    /// channels are found.
    /// </summary>
    public static int ProbeVideoChannels(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                1 << 20, FileOptions.SequentialScan);
            var hdr = new byte[4];
            if (fs.Read(hdr, 0, 4) != 4 || !IsFourCc(hdr, "RIFF")) return 0;
            long pos;
            var mh = ParseHeader(fs);
            if (mh.HasValue) pos = mh.Value.MoviDataStart;
            else
            {
                // No parseable header: find the movi fourcc by scanning the
                // first megabyte.
                fs.Position = 0;
                var head = new byte[(int)Math.Min(1048576, fs.Length)];
                int hn = fs.Read(head, 0, head.Length);
                int mi = -1;
                for (int i = 0; i + 4 <= hn; i++)
                    if (head[i] == 'm' && head[i + 1] == 'o' && head[i + 2] == 'v' && head[i + 3] == 'i')
                    { mi = i; break; }
                if (mi < 0) return 0;
                // The first chunk starts right after the "movi" fourcc.
                pos = mi + 4;
            }
            long len = fs.Length;
            long end = Math.Min(len, pos + 8_388_608);
            var chunk = new byte[8];
            var seen = new Dictionary<int, int>();
            int scanned = 0;
            int channels = 0;
            while (pos + 8 <= end && scanned++ < 1500)
            {
                fs.Position = pos;
                if (fs.Read(chunk, 0, 8) != 8) break;
                uint size = BitConverter.ToUInt32(chunk, 4);
                if (IsFourCc(chunk, "LIST") || IsFourCc(chunk, "RIFF"))
                { pos += 12; continue; }
                if (IsFourCc(chunk, "idx1") || IsFourCc(chunk, "JUNK") || chunk[0] == 'i' && chunk[1] == 'x')
                { pos += 8 + size + (size & 1); continue; }
                int stream = StreamNo(chunk);
                if (stream < 0 || size > 100 * 1024 * 1024 || pos + 8 + size > len)
                {
                    // Not a data chunk: damaged or partial data. Resync
                    // rather than stopping, so the chunks that follow still count.
                    long re = Resync(fs, pos + 1, len);
                    if (re < 0) break;
                    pos = re;
                    continue;
                }
                // Only "dc"/"db" video chunks count, so audio chunks never make a channel.
                if (chunk[2] == 'd' && (chunk[3] == 'c' || chunk[3] == 'b'))
                {
                    seen.TryGetValue(stream, out var n);
                    seen[stream] = ++n;
                    // The result is therefore never above 2.
                    if (n == 3 && ++channels >= 2) return 2;
                }
                pos += 8 + size + (size & 1);
            }
            return channels;
        }
        catch { return 0; }
    }

    // ---- AVI structure ----------------------------------------------------

    readonly record struct Header(byte[] AvihRaw, List<byte[]> StrlRaw,
        List<int> VideoStreams, int? AudioStream, long MoviDataStart);

    /// <summary>Reads just enough: strl/avih verbatim (to rebuild them) plus
    /// the movi data start. Chunks other than LIST lists before movi are
    /// skipped.</summary>
    static Header? ParseHeader(Stream fs)
    {
        var h12 = new byte[12];
        fs.Position = 0;
        if (fs.Read(h12, 0, 12) != 12 || !IsFourCc(h12, "RIFF")
            || Encoding.ASCII.GetString(h12, 8, 4) != "AVI ") return null;

        byte[]? avih = null;
        var strl = new List<byte[]>();
        var video = new List<int>();
        int? audio = null;
        long moviData = -1;
        long pos = 12;
        // 12 bytes cover a LIST header plus its list type. Plain chunks only need the first 8.
        var ch = new byte[12]; // enough to inspect any header chunk
        // Stop as soon as movi is found; its contents are walked elsewhere.
        while (pos + 8 <= fs.Length && moviData < 0)
        {
            fs.Position = pos;
            if (fs.Read(ch, 0, 12) < 8) break;
            uint size = BitConverter.ToUInt32(ch, 4);
            if (IsFourCc(ch, "LIST"))
            {
                string listType = Encoding.ASCII.GetString(ch, 8, 4);
                if (listType == "hdrl")
                {
                    long ip = pos + 12;
                    long lend = pos + 8 + size;
                    var inner = new byte[12];
                    while (ip + 8 <= Math.Min(lend, fs.Length))
                    {
                        fs.Position = ip;
                        if (fs.Read(inner, 0, 12) < 8) break;
                        uint isize = BitConverter.ToUInt32(inner, 4);
                        if (IsFourCc(inner, "avih"))
                        {
                            avih = new byte[isize];
                            fs.Position = ip + 8;
                            if (fs.Read(avih, 0, (int)isize) != isize) return null;
                        }
                        else if (IsFourCc(inner, "LIST") &&
                                 Encoding.ASCII.GetString(inner, 8, 4) == "strl")
                        {
                            // The strl is kept whole, with header and pad, so AviWriter can write
                            // it back verbatim. Its index in the list is its stream number in the
                            // source.
                            var raw = new byte[8 + isize + (isize & 1)];
                            fs.Position = ip;
                            if (fs.Read(raw, 0, raw.Length) != raw.Length) return null;
                            string type = Encoding.ASCII.GetString(raw, 20, 4);
                            if (type == "vids") video.Add(strl.Count);
                            else if (type == "auds" && audio == null) audio = strl.Count;
                            strl.Add(raw);
                        }
                        ip += 8 + isize + (isize & 1);
                    }
                }
                else if (listType == "movi")
                {
                    moviData = pos + 12;
                    break; // the movi listing itself is never needed
                }
                pos += 8 + size + (size & 1);
            }
            else pos += 8 + size + (size & 1);
        }
        // A header needs avih, a movi list and at least one video stream.
        if (avih == null || moviData < 0 || video.Count == 0) return null;
        return new Header(avih, strl, video, audio, moviData);
    }

    static bool IsFourCc(byte[] b, string cc) =>
        b[0] == cc[0] && b[1] == cc[1] && b[2] == cc[2] && b[3] == cc[3];

    /// <summary>Stream number encoded in a "00dc" style chunk id; -1 when the
    /// id is not a stream data chunk (two digits, then a printable tag).</summary>
    static int StreamNo(byte[] id)
    {
        if (id[0] < '0' || id[0] > '9' || id[1] < '0' || id[1] > '9') return -1;
        if (id[2] < 0x20 || id[2] > 0x7E || id[3] < 0x20 || id[3] > 0x7E) return -1;
        // For example, "01wb" gives 1, so stream numbers run from 0 to 99.
        return (id[0] - '0') * 10 + (id[1] - '0');
    }

    /// <summary>
    /// Finds the next plausible chunk header at or after <paramref name="from"/>.
    /// A candidate qualifies when it ends at the file's end, or when another
    /// chunk-shaped header follows it - that way garbage that merely looks like
    /// a stream id cannot hijack the resync.
    /// Searches at most 4 MB ahead, then gives up.
    /// </summary>
    static long Resync(FileStream fs, long from, long len)
    {
        // The limit stops 8 bytes short of the end so a full header can always be read.
        long limit = Math.Min(from + 4 * 1024 * 1024, len - 8);
        var buf = new byte[64 << 10];
        var hdr = new byte[8];
        for (long p = from; p < limit;)
        {
            fs.Position = p;
            int n = fs.Read(buf, 0, buf.Length);
            for (int i = 0; i + 8 <= n && p + i < limit; i++)
            {
                // Two digits and a lowercase letter, as in dc, db and wb.
                if (buf[i] < '0' || buf[i] > '9' || buf[i + 1] < '0' || buf[i + 1] > '9'
                    || buf[i + 2] < 'a' || buf[i + 2] > 'z') continue;
                uint sz = BitConverter.ToUInt32(buf, i + 4);
                long at = p + i;
                if (sz > 100 * 1024 * 1024 || at + 8 + sz > len) continue;
                long nx = at + 8 + sz + (sz & 1);
                // A candidate whose next header would not fit before the end is accepted without
                // the follow-up check.
                if (nx + 8 <= len)
                {
                    fs.Position = nx;
                    if (fs.Read(hdr, 0, 8) != 8) continue;
                    if (StreamNo(hdr) < 0 && !IsFourCc(hdr, "LIST") && !IsFourCc(hdr, "idx1")
                        && !IsFourCc(hdr, "JUNK") && !IsFourCc(hdr, "RIFF")
                        && !(hdr[0] == 'i' && hdr[1] == 'x')) continue;
                }
                return at;
            }
            // Headers starting in the last 7 bytes of a read are checked again in the next one.
            p += buf.Length - 8; // overlap so a header split across reads is caught
        }
        return -1;
    }

    /// <summary>Inspects the NAL units at the start of a frame. An SPS (7) or
    /// IDR slice (5) within the first 512 bytes = keyframe, a non-IDR slice
    /// (1) = not. When no NAL header is visible at all the chunk is treated
    /// as a keyframe.</summary>
    static bool IsH264KeyFrame(byte[] b, int len)
    {
        // The limit keeps b[i + 3] inside the data. A chunk of 4 bytes or fewer skips the loop and
        // counts as a keyframe.
        int lim = Math.Min(len - 4, 512);
        bool sawNal = false;
        for (int i = 0; i < lim; i++)
        {
            if (b[i] != 0 || b[i + 1] != 0) continue;
            // Both the 3-byte and the 4-byte start code forms are accepted.
            int hp = b[i + 2] == 1 ? i + 3 : b[i + 2] == 0 && i + 4 < len && b[i + 3] == 1 ? i + 4 : -1;
            if (hp < 0 || hp >= len) continue;
            sawNal = true;
            int nal = b[hp] & 0x1F;
            if (nal == 5 || nal == 7) return true;
            // Other unit types, such as SEI, PPS and access unit delimiters, are passed over until
            // a slice or SPS decides.
            if (nal == 1) return false;
        }
        return !sawNal;
    }

    /// <summary>
    /// Writes an AVI: RIFF/hdrl with the original avih and strl chunks, movi
    /// with the copied chunks renumbered to the output streams, and a rebuilt
    /// idx1 (offsets relative to the movi fourcc). Frame and audio data are
    /// byte-for-byte the source data; frame counts and stream lengths are
    /// patched in on Finish.
    /// </summary>
    sealed class AviWriter : IDisposable
    {
        readonly FileStream _fs;
        readonly BinaryWriter _w;
        readonly long _riffSizeAt, _moviSizeAt, _moviStart;
        readonly long[] _strhLengthAt;
        readonly long _avihAt;
        readonly int[] _chunkCount, _blockAlign;
        readonly long[] _byteCount;
        bool _finished;
        readonly List<(string id, uint flags, uint offset, uint size)> _idx = new();

        public int VideoFrames => _chunkCount[0];

        public AviWriter(string path, byte[] avihRaw, byte[][] strlRaw)
        {
            _fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20);
            _w = new BinaryWriter(_fs);
            _chunkCount = new int[strlRaw.Length];
            _byteCount = new long[strlRaw.Length];
            _blockAlign = new int[strlRaw.Length];
            _strhLengthAt = new long[strlRaw.Length];

            _w.Write("RIFF"u8); _riffSizeAt = _fs.Position; _w.Write(0u); _w.Write("AVI "u8);
            _w.Write("LIST"u8); long hdrlSizeAt = _fs.Position; _w.Write(0u);
            _w.Write("hdrl"u8);
            _w.Write("avih"u8); _w.Write((uint)avihRaw.Length);
            _avihAt = _fs.Position; _w.Write(avihRaw);
            // dwStreams is at offset 24 of the main header, after five dwords and dwInitialFrames.
            // The copied value is overwritten because each output holds only one or two of the
            // source's streams.
            PatchU32(_avihAt + 24, (uint)strlRaw.Length);               // dwStreams
            // The index flag is set because Finish always appends an idx1.
            PatchU32(_avihAt + 12, BitConverter.ToUInt32(avihRaw, 12) | AVIF_HASINDEX);
            for (int s = 0; s < strlRaw.Length; s++)
            {
                long strlAt = _fs.Position;
                _w.Write(strlRaw[s]);
                // strh.dwLength sits 52 bytes into the strl. That is 12 for the LIST header and
                // "strl", 8 for the strh chunk header, and 32 for fccType, fccHandler, dwFlags,
                // wPriority/wLanguage, dwInitialFrames, dwScale, dwRate and dwStart. This assumes
                // strh is the first chunk of the strl.
                _strhLengthAt[s] = strlAt + 12 + 8 + 32;                // strh.dwLength
                _blockAlign[s] = ReadBlockAlign(strlRaw[s]);
            }
            long moviAt = _fs.Position;
            // The list size excludes its own 8-byte header, so it counts from the "hdrl" fourcc to
            // the start of movi.
            PatchU32(hdrlSizeAt, (uint)(moviAt - hdrlSizeAt - 4));
            _w.Write("LIST"u8); _moviSizeAt = _fs.Position; _w.Write(0u);
            _w.Write("movi"u8);
            // The offset of the first chunk in idx1 is therefore 4.
            _moviStart = _fs.Position - 4;       // idx1 offsets are relative to the fourcc
        }

        /// <summary>nBlockAlign of the WAVEFORMATEX in an audio strl; 0 for
        /// other streams or when the format chunk is too short.</summary>
        static int ReadBlockAlign(byte[] strl)
        {
            if (Encoding.ASCII.GetString(strl, 20, 4) != "auds") return 0;
            uint cbSize = BitConverter.ToUInt32(strl, 16);
            // Offset 16 holds the strh chunk size, so wf is where the strf chunk that follows strh
            // begins. For example, a 56-byte strh gives wf = 76, and nBlockAlign (offset 12 of
            // WAVEFORMATEX, after its 8-byte chunk header) is read at 96.
            int wf = 20 + (int)cbSize + ((int)cbSize & 1);
            return wf + 8 + 14 <= strl.Length ? BitConverter.ToUInt16(strl, wf + 8 + 12) : 0;
        }

        public void WriteChunk(int streamNo, string tag, byte[] data, int size, bool keyFrame)
        {
            string id = $"{streamNo:00}{tag}";
            uint offset = (uint)(_fs.Position - _moviStart);
            _w.Write(Encoding.ASCII.GetBytes(id));
            _w.Write((uint)size);
            _w.Write(data, 0, size);
            // RIFF chunks are word-aligned. The pad byte is written, but the size field and the
            // index keep the unpadded size.
            if ((size & 1) == 1) _w.Write((byte)0);
            _idx.Add((id, keyFrame ? AVIIF_KEYFRAME : 0, offset, (uint)size));
            _chunkCount[streamNo]++;
            _byteCount[streamNo] += size;
        }

        public void Finish()
        {
            PatchU32(_moviSizeAt, (uint)(_fs.Position - _moviSizeAt - 4));
            _w.Write("idx1"u8); _w.Write((uint)(_idx.Count * 16));
            foreach (var (id, f, offset, size) in _idx)
            {
                _w.Write(Encoding.ASCII.GetBytes(id));
                _w.Write(f); _w.Write(offset); _w.Write(size);
            }
            PatchU32(_riffSizeAt, (uint)(_fs.Position - _riffSizeAt - 4));
            for (int s = 0; s < _chunkCount.Length; s++)
            {
                // strh.dwLength: frames for video, sample units for audio
                uint len = (uint)(_blockAlign[s] > 1 ? _byteCount[s] / _blockAlign[s] : _chunkCount[s]);
                PatchU32(_strhLengthAt[s], len);
            }
            // Stream 0 is always the video track, because every writer is built with the video
            // strl first.
            PatchU32(_avihAt + 16, (uint)_chunkCount[0]);               // dwTotalFrames
            _finished = true;
        }

        void PatchU32(long at, uint v)
        {
            long pos = _fs.Position;
            _fs.Position = at;
            _w.Write(v);
            _fs.Position = pos;
        }

        public void Dispose()
        {
            // Any writer disposed without Finish is cut to zero length. This is how the empty
            // camera 3/4 parts and abandoned splits end up empty rather than half-written.
            if (!_finished)
            {
                try { _fs.SetLength(0); } catch { /* already gone */ }
            }
            _w.Dispose();
            _fs.Dispose();
        }
    }
}
