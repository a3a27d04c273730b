/*
 * Builds two standalone HTML report pages as strings in a StringBuilder. One page shows each
 * image's thumbnail followed by its cropped faces. The other groups cropped faces by person
 * identifier under the person's name. Each method writes a fixed head with inline CSS, then one
 * block per input item, then closes the body, so the page needs no external stylesheet. The nested
 * display classes are the input for the per-image report, while the per-person report takes
 * CroppedFaceImage models directly. Paths and names are HTML encoded before they go into
 * attributes or text.
 */
using System.Net;
using System.Text;
using SyreTo.Core.Models;

namespace SyreTo.Core.Helpers;

public static class HtmlFaceGroupingHelper
{
    /// <summary>
    /// Generates an HTML report showing thumbnails and grouped cropped faces per image.
    /// </summary>
    /// <param name="images">List of image display info containing thumbnail path and faces.</param>
    /// <returns>HTML as a string.</returns>
    public static string GenerateHtmlFaceGrouping(List<ImageDisplayInfo> images)
    {
        var sb = new StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine("<title>Face Groupings</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("  body { font-family: Arial, sans-serif; }");
        sb.AppendLine("  .image-container { margin-bottom: 30px; }");
        sb.AppendLine("  .thumbnail { max-width: 200px; border: 1px solid #ccc; margin-bottom: 10px; }");
        sb.AppendLine("  .face-group { display: flex; flex-wrap: wrap; gap: 10px; }");
        sb.AppendLine("  .face-item { border: 1px solid #666; padding: 5px; text-align: center; width: 80px; }");
        sb.AppendLine("  .face-thumb { width: 64px; height: 64px; object-fit: cover; display: block; margin-bottom: 5px; }");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");

        sb.AppendLine("<h1>Facial Groupings</h1>");

        // images must not be null, or the foreach throws. An empty list yields a page with only
        // the heading. Images appear in list order, each as one image-container block.
        foreach (var image in images)
        {
            sb.AppendLine("<div class=\"image-container\">");
            // The thumbnail path goes into the attribute HTML encoded, like the person
            // name below.
            sb.AppendLine($"<img src=\"{WebUtility.HtmlEncode(image.ThumbnailPath)}\" alt=\"Image thumbnail\" class=\"thumbnail\" />");

            sb.AppendLine("<div class=\"face-group\">");
            foreach (var face in image.Faces)
            {
                sb.AppendLine("<div class=\"face-item\">");
                // A null, empty or whitespace-only path gets a grey 64 by 64 N/A box instead of
                // the img tag, so every face item keeps the same size in the flex row whether or
                // not its crop exists.
                if (!string.IsNullOrWhiteSpace(face.CroppedFaceThumbnailPath))
                {
                    sb.AppendLine($"<img src=\"{WebUtility.HtmlEncode(face.CroppedFaceThumbnailPath)}\" alt=\"Face thumbnail\" class=\"face-thumb\" />");
                }
                else
                {
                    sb.AppendLine("<div style=\"width:64px; height:64px; background:#ddd; line-height:64px;\">N/A</div>");
                }

                // The same whitespace test falls back to Unknown, matching FaceDisplayInfo's
                // default, so a face whose PersonName is "  " still gets a visible label rather
                // than an empty div.
                var personName = string.IsNullOrWhiteSpace(face.PersonName) ? "Unknown" : face.PersonName;
                sb.AppendLine($"<div>{WebUtility.HtmlEncode(personName)}</div>");
                sb.AppendLine("</div>");
            }
            sb.AppendLine("</div>");

            sb.AppendLine("</div>"); // image-container
        }

        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// Input for GenerateHtmlFaceGrouping. Faces starts as an empty list, so an image with no faces
    /// renders its thumbnail and an empty face-group div.
    /// </summary>
    public class ImageDisplayInfo
    {
        public string ThumbnailPath { get; set; } = string.Empty;
        public List<FaceDisplayInfo> Faces { get; set; } = new();
    }

    public class FaceDisplayInfo
    {
        public string CroppedFaceThumbnailPath { get; set; } = string.Empty;
        public string PersonName { get; set; } = "Unknown";
    }

    /// <summary>
    /// Generates an HTML report grouping cropped faces by person.
    /// </summary>
    /// <param name="croppedFaceImages">List of cropped faces with person info.</param>
    /// <returns>HTML as a string.</returns>
    public static string GenerateHtmlGroupedByPerson(List<CroppedFaceImage> croppedFaceImages)
    {
        var sb = new StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine("<title>Cropped Faces Grouped by Person</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("  body { font-family: Arial, sans-serif; margin: 20px; }");
        sb.AppendLine("  .person-group { margin-bottom: 40px; }");
        sb.AppendLine("  .person-name { font-size: 1.5em; font-weight: bold; margin-bottom: 10px; }");
        sb.AppendLine("  .faces { display: flex; flex-wrap: wrap; gap: 10px; }");
        sb.AppendLine("  .faces img { max-width: 150px; max-height: 150px; object-fit: cover; border: 1px solid #ccc; }");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");

        sb.AppendLine("<h1>Cropped Faces Grouped by Person</h1>");

        // GroupBy keeps groups in the order each PersonId first appears, and keeps faces within a
        // group in input order. For example, faces with ids 7, 3, 7 give a group for 7 with two
        // images, then a group for 3.
        var groups = croppedFaceImages.GroupBy(face => face.PersonId);

        foreach (var group in groups)
        {
            // First never throws here, since GroupBy yields no empty groups. The heading and every
            // alt text use the first face's PersonName, so if faces sharing one PersonId carry
            // different names, only the first name is shown.
            var personName = group.First().PersonName;

            sb.AppendLine("<div class=\"person-group\">");
            sb.AppendLine($"  <div class=\"person-name\">{WebUtility.HtmlEncode(personName)}</div>");
            sb.AppendLine("  <div class=\"faces\">");

            foreach (var face in group)
            {
                sb.AppendLine($"    <img src=\"{WebUtility.HtmlEncode(face.ImageFilePath)}\" alt=\"Face of {WebUtility.HtmlEncode(personName)}\" />");
            }

            sb.AppendLine("  </div>"); // end faces
            sb.AppendLine("</div>"); // end person-group
        }

        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }
}
