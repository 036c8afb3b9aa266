/*
 * Checks that a local file exists and is within a size cap, then hands it with a fixed address and
 * token to WebhardService's upload and returns the third item of that result.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvavel.Core.Services;

/// <summary>블랙박스 정비 보고서 전송 — 지정한 업로드 주소로 파일을 올리고 서버가 돌려준 번호를 반환.</summary>
public static class BlackboxReportService
{
    public const string UploadUrl = "http://upload.example/upload/bbreport-upload.ashx";
    private const string Token = "YOUR_UPLOAD_TOKEN";
    /// <summary>
    /// This is 4 × 1024³ = 4,294,967,296 bytes; a file of exactly this length still passes, because
    /// only larger files are rejected.
    /// </summary>
    public const long MaxBytes = 4L * 1024 * 1024 * 1024; // 4 GB

    public static async Task<string> SendAsync(string path, string branchId,
        IProgress<WebhardService.UploadProgress>? progress = null, CancellationToken ct = default)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) throw new FileNotFoundException("파일이 없습니다.", path);
        if (fi.Length > MaxBytes) throw new InvalidOperationException("파일이 너무 큽니다. (4GB 까지)");
        // ConfigureAwait(false) lets the rest of the method run without returning to the caller's
        // synchronization context.
        var r = await WebhardService.UploadFileToAsync(UploadUrl, Token, path, branchId, progress, null, ct)
            .ConfigureAwait(false);
        return r.Item3;
    }
}
