/*
 * Plain holder for a vendor login paired with a branch name.
 */
namespace Dalvavel.Core.Models
{
    public class VendorCredential
    {
        public string VendorId { get; set; } = string.Empty;
        public string VendorPassword { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
    }
}
