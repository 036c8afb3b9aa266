/*
 * Holds one branch account's raw text fields and derives flags from them. Every derived check
 * trims first and compares case-insensitively, so stored values with stray spaces or different
 * case still match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvavel.Core.Models
{
    public class BranchAccount
    {
        public string Id { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
        public string Grant { get; set; } = string.Empty;
        public string Channel { get; set; } = string.Empty;
        
        public string OnOff { get; set; } = string.Empty;
        public string Notice { get; set; } = string.Empty;
        public string RegisteredMac { get; set; } = string.Empty;
        public List<string> ExtraMacs { get; set; } = new List<string>();
        public string RegisteredPcGuid { get; set; } = string.Empty;
        public string RegisteredIp { get; set; } = string.Empty;
        public string SignupState { get; set; } = string.Empty;
        /// <summary>
        /// A substring test: any Grant that contains "admin" counts, for example "superadmin".
        /// </summary>
        public bool IsAdminAccount => Grant.Trim().Contains("admin", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A notice counts only when OnOff is "info" and the trimmed Notice is neither empty nor
        /// "0".
        /// </summary>
        public bool HasNotice => OnOff.Trim().Equals("info", StringComparison.OrdinalIgnoreCase) && Notice.Trim().Length > 0 && Notice.Trim() != "0";
        /// <summary>
        /// Builds a new list on each read: RegisteredMac first, then ExtraMacs in order, dropping
        /// blanks, "0", "1" and case-insensitive duplicates. For example, "AA" with [" aa", "0",
        /// "BB"] gives ["AA", "BB"].
        /// </summary>
        public List<string> AllRegisteredMacs
        {
            get
            {
                var list = new List<string>();
                static void add(string m, List<string> target)
                {
                    m = (m ?? "").Trim();
                    if (m.Length == 0 || m == "0" || m == "1") return;
                    if (!target.Contains(m, StringComparer.OrdinalIgnoreCase)) target.Add(m);
                }
                add(RegisteredMac, list);
                foreach (var extra in ExtraMacs) add(extra, list);
                return list;
            }
        }
        public bool IsPendingApproval => SignupState.Trim().Equals("wait", StringComparison.OrdinalIgnoreCase);
        public bool IsSuspended => OnOff.Trim().Equals("off", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Falls back to the bare Id when BranchName is blank; otherwise gives, for example, "Seoul
        /// (b01)".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(BranchName) ? Id : $"{BranchName} ({Id})";
    }
}
