/*
 * Hands out two resource wrappers, each created on first access and then kept in a static field.
 * One wrapper holds fixed SharePoint image paths. The other builds URLs for the web parts' script
 * and image files. It joins a ~layouts-prefixed base path from a ResourceProviderWebPart, the file
 * name and a Version query holding the executing assembly's title attribute, then resolves the
 * result to a server-relative URL. The workspace web part also calls AddVersionToResourceUrl on
 * its own to add the same Version query to its script and stylesheet links.
 */
using System;
using System.Web;
using RallaRen.Longitude.WebParts.Business.Resources;
using RallaRen.Longitude.WebParts.SearchWebParts;
using Microsoft.SharePoint.Utilities;

namespace RallaRen.Longitude.WebParts.Business.Resources
{
    public sealed class ResourceContext
    {
        static SharepointResourceWrapper m_Sharepoint;
        static WebPartResourceWrapper m_WebPart;

        ResourceContext()
        {
            // empty private constructor -- used to render class not instantiable by module
        }

        public static SharepointResourceWrapper SharepointResources
        {
            get
            {
                // The wrapper is built on the first read and stored in the static field, so later
                // reads in the same application domain get that same instance.
                if (m_Sharepoint == null)
                {
                    m_Sharepoint = new SharepointResourceWrapper();
                }
                return m_Sharepoint;
            }
        }

        public static WebPartResourceWrapper WebPartResources
        {
            get
            {
                if (m_WebPart == null)
                {
                    m_WebPart = new WebPartResourceWrapper();
                }
                return m_WebPart;
            }
        }
    }

    public class SharepointResourceWrapper
    {
        /// <summary>
        /// These paths are returned as plain relative strings, so unlike the WebPartResourceWrapper
        /// URLs they get no Version query and no prefix resolution.
        /// </summary>
        public string DeleteImageUrl { get { return "_layouts/images/delete.gif"; } }
        public string BlankImage { get { return "_layouts/images/blank.gif"; } }
    }

    public class WebPartResourceWrapper
    {
        ResourceProviderWebPart m_WebPart;

        /// <summary>
        /// A ResourceProviderWebPart is created on first use just to read its relative resource
        /// path, and is then reused by this wrapper.
        /// </summary>
        ResourceProviderWebPart ResourceProvider { get { if (m_WebPart == null) { m_WebPart = new ResourceProviderWebPart(); } return m_WebPart; } }

        string BaseResourcePath { get { return ResourceProvider.WebPartClassRelativeResourcePath; } }

        /// <summary>
        /// For "RallaRen.Longitude.js" this formats the base path, a slash and
        /// "RallaRen.Longitude.js?Version=" plus the title, then SPUtility turns the ~layouts
        /// prefix into a server-relative URL.
        /// </summary>
        string MakeFullUrl(string fileName)
        {
            return SPUtility.GetServerRelativeUrlFromPrefixedUrl(string.Format("{0}/{1}", BaseResourcePath, AddVersionToResourceUrl(fileName)));
        }

        string m_AssemblyVersion;
        public string AssemblyVersion
        {
            get
            {
                // A null or empty value is looked up again on each read, while a non-empty title
                // stays cached for the life of this wrapper.
                if (string.IsNullOrEmpty(m_AssemblyVersion))
                {
                    try
                    {
                        // The value is the Title of the assembly's AssemblyTitleAttribute, not its
                        // version number; with no such attribute the field stays null.
                        System.Reflection.AssemblyTitleAttribute[] titleAttributes = ((System.Reflection.AssemblyTitleAttribute[])(System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false)));
                        if (titleAttributes != null && titleAttributes.Length >= 1 && titleAttributes[0] != null)
                            m_AssemblyVersion = titleAttributes[0].Title;
                    }
                    catch (Exception) { m_AssemblyVersion = ""; }
                }
                return m_AssemblyVersion;
            }
        }

        /// <summary>
        /// A null AssemblyVersion formats as an empty string, giving for example
        /// "workspaceWebPart.js?Version=".
        /// </summary>
        public string AddVersionToResourceUrl(string resourceUrl)
        {
            return string.Format("{0}?Version={1}", resourceUrl, AssemblyVersion);
        }

        public string LongitudeCoreResultsWebPartJavaScriptUrl
        {
            get
            {
                return MakeFullUrl("LongitudeCoreResultsWebPart.js");
            }
        }

        public string RallaRenPreviewAPIScriptUrl
        {
            get
            {
                return MakeFullUrl("RallaRen.PreviewAPI.js");
            }
        }

        public string RallaRenLongitudeJavaScriptUrl
        {
            get
            {
                return MakeFullUrl("RallaRen.Longitude.js");
            }
        }

        public string RallaRenDocumentViewerJavaScriptUrl
        {
            get
            {
                return MakeFullUrl("HTMLViewer/src/js/RallaRen.DocumentViewer.js");
            }
        }

        public string ExpandCollapsePanelCtlJavaScriptUrl
        {
            get
            {
                return MakeFullUrl("ExpandCollapsePanelCtl.js");
            }
        }

        public string EnhancedDocumentImageUrl
        {
            get
            {
                return MakeFullUrl("logo.gif");
            }
        }
    }
}
