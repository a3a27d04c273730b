/*
 * Plain record for one build; Datetime and BuildDate are two names for one stored value, so
 * setting either changes both.
 */
namespace SyreTo.Installer.Models
{
    public class BuildEntry
    {
        public string? Zip { get; set; }
        public string? Sha256 { get; set; }

        public string? BuildDate { get; set; }
        public string? Datetime
        {
            get => BuildDate;
            set => BuildDate = value;
        }
        public string? Commit { get; set; }
        public string? Summary { get; set; }
    }
}
