/*
 * Plain property bag for a branch's profile. It includes the password and the security question
 * and answer as plain strings. Every member defaults to an empty string, so none is null after
 * construction.
 */
namespace Dalvavel.Core.Models
{
    public class BranchInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string CellPhone { get; set; } = string.Empty;
        public string President { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string BusinessNumber { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        /// <summary>
        /// Dates and the bank account are kept as free text; nothing here parses or checks their
        /// format.
        /// </summary>
        public string BirthDate { get; set; } = string.Empty;
        public string BusinessType { get; set; } = string.Empty;
        public string BankAccount { get; set; } = string.Empty;
        public string RegDate { get; set; } = string.Empty;
        public string SecurityAnswer { get; set; } = string.Empty;
        public string SecurityQuestion { get; set; } = string.Empty;
    }
}
