using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

/// <summary>순정 카드의 만든 곳.</summary>
public enum CardBrand { Unknown, HyundaiCCNC, KiaGms, Genesis }

/// <summary>
/// MemoryCardAnalyzer.Detect 의 결과 — 카드 표식으로 본 제조사와 그 근거.
/// </summary>
public record CardMakerId(CardBrand Brand, VendorCategory? Category, string Label, string Confidence, string Evidence);
