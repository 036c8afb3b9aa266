namespace Dalvavel.Core.Models
{
    /// <summary>A request's outcome: Success, or the Message to show the user.</summary>
    public record ProcessResult(bool Success, string Message);
}
