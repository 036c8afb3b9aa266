namespace Dalvavel.Core.Services;

/// <summary>메이커 업데이터 띄우기의 결과 — 됐는가와 기록할 한 줄.</summary>
public record VendorLaunchResult(bool Ok, string Message);
