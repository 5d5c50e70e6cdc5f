/*
 * Describes an available app update by its version name and code, optional release notes and an
 * APK download URL.
 */
namespace ZENVIRIX.MAUIMobile.Models
{
    public class AppUpdateInfo
    {
        public string VersionName { get; set; } = "";
        public int VersionCode { get; set; }
        public string? ReleaseNotes { get; set; }
        public string ApkUrl { get; set; } = "";
    }
}
