/*
 * Plain settable holder for an image format's name, description and extension text.
 */
namespace SyreTo.Winui3.ViewModels
{
    public sealed class SupportedImageFormat
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string FileExtensions { get; set; }
    }
}
