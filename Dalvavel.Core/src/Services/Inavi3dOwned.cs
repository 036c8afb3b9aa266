/*
 * Immutable value holding four optional strings and an optional DateTime.
 */
namespace Dalvavel.Core.Services;

/// <summary>
/// Two instances are equal when all five members match, including nulls.
/// </summary>
public readonly record struct Inavi3dOwned(
        string? Model,
        string? MemoryVer,
        string? Serial,
        string? RegId,
        DateTime? When)
{
}
