/*
 * Produces CSS for a custom style directory under the site root. The first .css file found is
 * returned as-is; otherwise @font-face rules are generated from the .ttf and .otf files in that
 * directory. Any failure is logged and yields an empty string, and so does a missing directory.
 */
using SmartPreviewAppWeb.Logging;
using System;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace SmartPreviewAppWeb.Managers
{
    public class CustomStyleManager
    {
        public static string GetCustomCSS(string customDirectory)
        {
            try
            {
                var customCSS = string.Empty;
                var siteRootPath = HttpContext.Current.Server.MapPath("~");
                var completeSitePath = Path.Combine(siteRootPath, customDirectory);
                var customDirectoryInfo = new DirectoryInfo(completeSitePath);
                if (customDirectoryInfo.Exists)
                {
                    var fontFiles = customDirectoryInfo.GetFiles();
                    foreach(var fontFile in fontFiles)
                    {
                        // The check ignores case and takes the first match in GetFiles order.
                        if(fontFile.Extension.ToLower() == ".css")
                        {
                            customCSS = fontFile.OpenText().ReadToEnd();
                            break;
                        }
                    }

                    // An empty .css file also falls through to generating rules.
                    if (string.IsNullOrEmpty(customCSS))
                        customCSS = GenerateCSSContent(customDirectory, fontFiles);
                }
                return customCSS;
            }
            catch (Exception ex)
            {
                SmartPreviewLogger.Error("[CustomStyleManager] {0}", ex);
                return string.Empty;
            }
        }

        private static string GenerateCSSContent(string customDirectory, FileInfo[] fontFiles)
        {
            var customCSSBuilder = new StringBuilder();
            foreach (var fontFile in fontFiles)
            {
                try
                {
                    var fileExtension = fontFile.Extension;
                    var fontFormat = GetFontFormat(fileExtension);
                    if (string.IsNullOrEmpty(fontFormat)) { continue; }
                    // This is plain concatenation, so customDirectory needs a trailing separator.
                    // For example, "fonts/" and "a.ttf" give "%CLOUDSERVICEADDRESS%fonts/a.ttf",
                    // with the token left in as written.
                    var fontUrl = "%CLOUDSERVICEADDRESS%" + customDirectory + fontFile.Name;
                    PrivateFontCollection pfc = new PrivateFontCollection();
                    pfc.AddFontFile(fontFile.FullName);
                    var fontName = pfc.Families.Any() ? pfc.Families.FirstOrDefault().Name : fontFile.Name;
                    // The braces are passed as arguments because literal ones would be read as
                    // format items. The output looks like @font-face {font-family: 'Name'; src:
                    // url('...') format('truetype');}.
                    customCSSBuilder.AppendFormat("\n@font-face {0}font-family: '{1}'; src: url('{2}') format('{3}');{4}", '{', fontName, fontUrl, fontFormat, '}');                
                }
                catch (Exception ex)
                {
                    // The outer catch in GetCustomCSS logs this, so one bad font file empties the
                    // whole result.
                    throw new Exception(string.Format("Processing file {0} threw exception: {1}", fontFile.Name, ex));
                }
            }
            return customCSSBuilder.ToString();
        }

        private static string GetFontFormat(string extension)
        {
            // Matching is case-sensitive here, so ".TTF" yields "" and that file is skipped.
            switch (extension)
            {
                case ".ttf":
                    return "truetype";
                case ".otf":
                    return "opentype";
                default:
                    return "";
            }
        }
    }
}
