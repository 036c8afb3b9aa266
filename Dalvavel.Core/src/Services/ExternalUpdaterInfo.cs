/*
 * Holds the settings for locating an external updater: its vendor category, executable name and
 * download URL, plus lists of directories, process names and registry names to look for, and two
 * flags about search behavior.
 */
using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

public class ExternalUpdaterInfo
{
    public VendorCategory Category { get; set; }

    public bool FixedPathsOnly { get; set; }

    public bool PreferNewestVersion { get; set; }

    public string ExecutableName { get; set; } = string.Empty;

    public string DownloadWebUrl { get; set; } = string.Empty;

    public List<string> SearchDirectories { get; set; } = new List<string>();

    public List<string> ProcessNames { get; set; } = new List<string>();

    public List<string> RegistryNames { get; set; } = new List<string>();
}
