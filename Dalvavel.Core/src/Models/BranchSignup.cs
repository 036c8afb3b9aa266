/*
 * Plain property bag for a branch signup request. Every string defaults to empty except OnOff.
 */
namespace Dalvavel.Core.Models
{
    public class BranchSignup
    {
        public string Id { get; set; } = "";
        public string Pass { get; set; } = "";
        public string BranchName { get; set; } = "";
        public string Cellphone { get; set; } = "";
        public string Phone { get; set; } = "";
        public string President { get; set; } = "";
        public string Addr { get; set; } = "";
        public string BranchAd { get; set; } = "";
        public string BizNo { get; set; } = "";
        public string AuthCode { get; set; } = "";
        /// <summary>
        /// Starts as "off", the value that BranchAccount.IsSuspended treats as suspended, so a new
        /// signup is off until this is changed.
        /// </summary>
        public string OnOff { get; set; } = "off";
        public string PwAnswer { get; set; } = "";
        public string Email { get; set; } = "";
        public string BirthDate { get; set; } = "";
        public string BizType { get; set; } = "";
        public string Account { get; set; } = "";
        public string PwQuestion { get; set; } = "";
    }
}
