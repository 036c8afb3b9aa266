/*
 * Holds one branch record. Online is true while LastSeen is within three minutes of local
 * DateTime.Now, and Display reads as "Name (Id)".
 */
using System;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.Core.Services;

public class UnattendedBranch
{
    public DateTime LastSeen { get; set; }
    public bool Online => (DateTime.Now - LastSeen).TotalMinutes <= 3d;
    public string Display => BranchName + " (" + BranchId + ")";
    public string BranchId { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string AccessCode { get; set; } = string.Empty;
}
