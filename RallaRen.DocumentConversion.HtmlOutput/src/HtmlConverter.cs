/*
 * Turns an in-memory Document into a browsable set of HTML files: one pages/pageN.html per page,
 * shared files in pages/resources, and an index.html viewer whose script shows those pages one at
 * a time in an iframe. GenerateHtmlPreview drives the run. WriteHtmlPages renders the main
 * document and then each attachment into its own folder, and WriteIndexHtml writes the viewer
 * last, taking the page count and first-page size from the same Document. The viewer and the pages
 * are linked only by naming: the script builds "pageN.html" from a 1-based index, the same names
 * the page loop writes. Timings and sizes can be gathered into HtmlPerformancePoint records as
 * each page file is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using RallaRen.DocumentConversion.InMemoryOutput;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Runtime.Remoting;
using System.Windows;
using System.Windows.Resources;

using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing;
using RallaRen.Thumbnails.WPFRenderer;
using Newtonsoft.Json;

namespace RallaRen.DocumentConversion.HtmlOutput
{
    public static class HtmlConverter
    {
        /// <summary>
        /// Declaration bodies for the viewer stylesheet; WriteIndexCssStyle pairs each one with its
        /// selector, so editing a value here changes every generated viewer.
        /// </summary>
        private const string TOOLBAR_STYLE = "position:absolute;top:2px;";
        private const string NAV_STYLE = "background-color:transparent;position:relative;margin:0 auto;width:400px;top:2px;text-align:left;";
        private const string NAVLIST_UL_STYLE = "list-style-type:none; margin:6px;margin-right:38px;padding:0;text-align:center;";
        private const string NAVLIST_UL_LI_STYLE = "display:inline;";
        private const string NAVLIST_UL_LI_A_STYLE = "display:block;float:right;width:65px;padding:3px;margin-left:6px;margin-bottom:6px";
        private const string PAGE_NUMBER_STYLE = "display:block;float:right;width:65px;padding:3px;margin-left:6px;margin-bottom:6px";
        private const string NAVLIST_UL_LI_A_LINK_OR_VISITED_STYLE = "font-weight:bold;text-decoration:none;color:lightgray;background-color:#150517;";
        private const string NAVLIST_UL_LI_A_HOVER = "font-weight:bold;color:white;background-color:gray";
        private const string PAGE_VIEWER_STYLE = "position:relative;";
               
        #region Public methods

        /// <summary>
        /// Writes the main document's pages under htmlOutDir, then each attachment's pages under
        /// attachments/&lt;name&gt;_html, and finally the viewer for the main document only, so
        /// attachments get page files but no index page. Passing null for htmlPerformancePoints
        /// skips measurement; otherwise main and attachment pages share one list, with page numbers
        /// restarting at zero for each document.
        /// </summary>
        public static void GenerateHtmlPreview(Document doc, string htmlOutDir, List<HtmlPerformancePoint> htmlPerformancePoints)
        {           
            Logger.Debug(String.Format("Started converting document '{0}' to HTML.", doc.FileName));

            WriteHtmlPages(doc, htmlOutDir, htmlPerformancePoints);
            if (doc.Attachments.Count > 0)
            {
                foreach (Document attch in doc.Attachments)
                {
                    string attchDir = GetAttachmentDirectory(Path.Combine(htmlOutDir, "attachments"), attch.FileName);
                    if (!Directory.Exists(attchDir))
                        Directory.CreateDirectory(attchDir);
                    WriteHtmlPages(attch, attchDir, htmlPerformancePoints);
                }
            }
            
            WriteIndexHtml(doc, htmlOutDir);
        }


        #endregion

        #region Helper methods

        /// <summary>
        /// Keeps "&lt;fileName&gt;_html" under attachmentsDir only if its full path starts with the
        /// full attachments path plus a trailing separator, compared case-insensitively; the
        /// separator stops a sibling such as "attachmentsX" from matching. Otherwise only the last
        /// segment of fileName is used. Example: fileName "..\report.doc" resolves beside the
        /// attachments folder, fails the test, and yields attachments\report.doc_html.
        /// </summary>
        private static string GetAttachmentDirectory(string attachmentsDir, string fileName)
        {
            string candidate = Path.Combine(attachmentsDir, String.Format("{0}_html", fileName));
            string baseFull = Path.GetFullPath(attachmentsDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (Path.GetFullPath(candidate).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                return candidate;
            return Path.Combine(attachmentsDir, String.Format("{0}_html", Path.GetFileName(fileName)));
        }

        /// <summary>
        /// Writes three files that must agree on names: path + "Style.css" and path + "JS.js" under
        /// resources_index, and path + ".html", which links them by relative URL. With the defaults
        /// these are resources_index\indexStyle.css, resources_index\indexJS.js and index.html.
        /// pagePath is placed in front of every page URL the script builds, so it must be relative
        /// to the html file and end with "/", as "pages/" does.
        /// </summary>
        public static void WriteIndexHtml(Document doc, string htmlOutDir, string path = "index", string pagePath = "pages/")
        {
            string indexCssPath = Path.Combine(htmlOutDir, "resources_index\\" + path + "Style.css");
            // FileMode.Create makes the file but not missing folders, so resources_index is
            // created first.
            string resourceDir = Path.GetDirectoryName(indexCssPath);
            if (!Directory.Exists(resourceDir))
                Directory.CreateDirectory(resourceDir);
            using (FileStream indexSty = new FileStream(indexCssPath, FileMode.Create))
            {
                using (StreamWriter outcssStr = new StreamWriter(indexSty))
                {
                    WriteIndexCssStyle(outcssStr);
                }
            }
            WriteDocumentViewerScript(Path.Combine(htmlOutDir, "resources_index\\" + path + "JS.js"), pagePath);
            using (FileStream outputStream = new FileStream(Path.Combine(htmlOutDir, path + ".html"), FileMode.Create))
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(outputStream))
                {
                    WriteHtmlDocType(xmlWriter);                    

                    HtmlTag htmlTag = new HtmlTag("html");
                    htmlTag.StartTag(xmlWriter);

                    // partPath has no extension; WriteHtmlHead appends "Style.css" and "JS.js",
                    // matching the two files written above.
                    WriteHtmlHead(xmlWriter, "resources_index/" + path);

                    WriteIndexHtmlBody(xmlWriter, doc);

                    htmlTag.EndTag(xmlWriter);
                }
            }
        }


        private static void WriteHtmlDocType(XmlWriter xmlWriter)
        {
            xmlWriter.WriteDocType("html", "-//W3C//DTD XHTML 1.0 Transitional//EN", "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd", null);
        }

        /// <summary>
        /// Builds the head from partPath, a prefix relative to the html file, after the charset and
        /// IE compatibility meta tags.
        /// </summary>
        private static void WriteHtmlHead(XmlWriter xmlWriter, string partPath)
        {            
            HtmlTag headTag = new HtmlTag("head");
            headTag.StartTag(xmlWriter);

            WriteCharsetMeta(xmlWriter);
            WriteIEContentCompatibilityMeta(xmlWriter);

            WriteCssLink(xmlWriter, "./" + partPath + "Style.css");
            WriteJSLink(xmlWriter, "./" + partPath + "JS.js");

            WriteJSLink(xmlWriter, "./" + partPath + "JS.js");

            headTag.EndTag(xmlWriter);
        }

        /// <summary>
        /// A null href writes nothing; otherwise a link element with rel, type and href is written
        /// and closed.
        /// </summary>
        private static void WriteCssLink(XmlWriter xmlWriter, string href)
        {
            if (href == null)
            {
                return;
            }

            HtmlTag cssTag = new HtmlTag("link");
            cssTag.AddAttribute("rel", "stylesheet");
            cssTag.AddAttribute("type", "text/css");
            cssTag.AddAttribute("href", href);

            cssTag.StartTag(xmlWriter);
            cssTag.EndTag(xmlWriter);
        }

        /// <summary>
        /// A single space is written as the script body, so the element comes out as "&lt;script
        /// ...&gt; &lt;/script&gt;" and never self-closed, a form browsers parsing HTML do not
        /// treat as closed.
        /// </summary>
        private static void WriteJSLink(XmlWriter xmlWriter, string src)
        {
            if(src == null)
            {
                return;
            }

            HtmlTag jsTag = new HtmlTag("script");
            jsTag.AddAttribute("type", "text/javascript");
            jsTag.AddAttribute("src", src);

            jsTag.StartTag(xmlWriter);
            jsTag.WriteRawData(xmlWriter, " ");
            jsTag.EndTag(xmlWriter);
        }

        /// <summary>
        /// Writes one rule per line from the constants above; the selectors #nav, #navlist,
        /// #pageNumber and #pageViewer match the ids written by WriteIndexHtmlBody. The caller
        /// disposes the writer.
        /// </summary>
        private static void WriteIndexCssStyle(StreamWriter writer)
        {
            writer.Write(".Toolbar { " + TOOLBAR_STYLE + "}");
            writer.Write(Environment.NewLine);
            writer.Write("#nav {" + NAV_STYLE + "}");
            writer.Write(Environment.NewLine);
            writer.Write("#navlist ul{" + NAVLIST_UL_STYLE + "}");
            writer.Write(Environment.NewLine);
            writer.Write("#navlist ul li{" + NAVLIST_UL_LI_STYLE + "}");
            writer.Write(Environment.NewLine);
            writer.Write("#navlist ul li a{" + NAVLIST_UL_LI_A_STYLE + "}");
            writer.Write(Environment.NewLine);
            writer.Write("#pageNumber {" + PAGE_NUMBER_STYLE + "}");
            writer.Write(Environment.NewLine);
            writer.Write("#navlist ul li a:link, #navlist ul li a:visited{" + NAVLIST_UL_LI_A_LINK_OR_VISITED_STYLE + "}");
            writer.Write(Environment.NewLine);
            writer.Write("#navlist ul li a:hover{" + NAVLIST_UL_LI_A_HOVER + "}");
            writer.Write(Environment.NewLine);
            writer.Write("#pageViewer{" + PAGE_VIEWER_STYLE + "}");

        }

        /// <summary>
        /// pageDir is spliced verbatim into a JavaScript string literal, so it must not contain a
        /// double quote or end in a backslash.
        /// </summary>
        private static void WriteDocumentViewerScript(string outputPath, string pageDir)
        {
            FileStream jsFS = new FileStream(outputPath, FileMode.Create);
            StreamWriter jsWS = new StreamWriter(jsFS);
            // The script keeps a 1-based index and fills pages from index 1, so pages.length - 1
            // equals the page count and next() stops there. loadPages(n, w, h), run from the
            // body's onload, shows page 1 and sizes the iframe to w + 20 by h + 20. gotopage
            // reloads the current page when the box still holds "x of n", and jumps only for a
            // number from 1 to n. Example: with 5 pages, typing 3 then Enter loads
            // pages/page3.html and shows "3 of 5".
            jsWS.Write( @"
            var pages=new Array();
            var url=""" + pageDir + @""";
            var index=1;
            var pageCount=0;
            function loadPages(noOfPages,w,h)
            {
                for(var i=1;i<=noOfPages;++i)
                {
                    pages[i]=""page""+ i +"".html"";
                }
                pageCount=noOfPages;
                var iFrame=document.getElementById(""pageViewer"");
                iFrame.src=url+pages[1];
                //document.getElementById(""pageNumber"").innerHTML=""1 of ""+pageCount;
                document.getElementById(""pageNumber"").value=index+"" of ""+pageCount;               
                iFrame.width = w+20;
                iFrame.height = h+20;
                document.getElementById(""pageNumber"").focus();
            }
            
            function prev()
            {
                if(index>1)
                    index--;
                else
                    return;
                var iFrame=document.getElementById(""pageViewer"");
                iFrame.src=url+pages[index];
                //document.getElementById(""pageNumber"").innerHTML=index+"" of ""+pageCount;
                document.getElementById(""pageNumber"").value=index+"" of ""+pageCount;
            }
            function next()
            {
                if(index<pages.length-1)
                    index++;
                else
                    return;
                var iFrame=document.getElementById(""pageViewer"");
                iFrame.src=url+pages[index];
                //document.getElementById(""pageNumber"").innerHTML=index+"" of ""+pageCount;
                document.getElementById(""pageNumber"").value=index+"" of ""+pageCount;
            }
            function gotopage()
            {
                var textBoxValue=document.getElementById(""pageNumber"").value;
                var pageNo=parseInt(textBoxValue);
                if(!pageNo) return;
                if(textBoxValue.indexOf(""of"")==-1 && pageNo<=pageCount && pageNo>0)
                {
                    index=pageNo;
                    document.getElementById(""pageNumber"").value=index+"" of ""+pageCount;
                }
                var iFrame=document.getElementById(""pageViewer"");
                iFrame.src=url+pages[index];
                //document.getElementById(""pageNumber"").innerHTML=index+"" of ""+pageCount;
                
            }
           
            function KeyCheck(event)
            {
                var keyID = event.keyCode;
               
                switch(keyID)
                {
                   case 37://arrow left
                   prev();
                   break;
                   case 39://arrow right
                   next();
                   break;              
                   case 13:
                   gotopage();
                   break;
                }
            }

            function DeleteInput() 
            {
                document.getElementById('pageNumber').value = '';
            }
            document.onkeydown = KeyCheck;
            ");
            // Closing the writer first flushes its buffered text into the file before the stream
            // is closed.
            jsWS.Close();
            jsFS.Close();
        }

        /// <summary>
        /// Asks Internet Explorer to use its newest document mode instead of a compatibility mode.
        /// </summary>
        private static void WriteIEContentCompatibilityMeta(XmlWriter xmlWriter)
        {
            HtmlTag metaTag = new HtmlTag("meta");
            metaTag.AddAttribute("http-equiv", "X-UA-Compatible");
            metaTag.AddAttribute("content", "IE=edge");

            metaTag.StartTag(xmlWriter);
            metaTag.EndTag(xmlWriter);
        }

        private static void WriteCharsetMeta(XmlWriter xmlWriter)
        {
            HtmlTag metaTag = new HtmlTag("meta");
            metaTag.AddAttribute("http-equiv", "Content-Type");
            metaTag.AddAttribute("content", "text/html;");
            metaTag.AddAttribute("charset", "utf-8;");


            metaTag.StartTag(xmlWriter);
            metaTag.EndTag(xmlWriter);
        }

        /// <summary>
        /// Reads the size by string offsets in the first page's opening tag, cut at the first
        /// "&gt;": the width follows "page-width=\"" (10 + 2 = 12 characters) up to the next quote,
        /// and the height starts 15 characters past that quote, which fits the layout "\"
        /// page-height=\"". Example: &lt;page page-width="816" page-height="1056" gives 816 and
        /// 1056. Only page 1 is read.
        /// </summary>
        private static void GetPageWidthAndHeight(Document doc, out string pageWidth, out string pageHeight)
        {
            if (doc.Pages.Count == 0)
            {
                pageWidth = "";
                pageHeight = "";
                return;
            }
            string temp = "";
		string pageTag = doc.Pages[0].PageXml.Substring(0, doc.Pages[0].PageXml.IndexOf(">"));
            // A tag that mentions "rotate" gets its width and height exchanged below.
            bool hasRotate = pageTag.IndexOf("rotate") > 0;
            pageTag = pageTag.Substring(pageTag.IndexOf("page-width") + 12);
            pageWidth = pageTag.Substring(0, pageTag.IndexOf("\""));
            pageTag = pageTag.Substring(pageTag.IndexOf("\"") + 15);
            pageHeight = pageTag.Substring(0, pageTag.IndexOf("\""));
            if(hasRotate)
            {
                temp = pageWidth;
                pageWidth = pageHeight;
                pageHeight = temp;
            }
        }


        /// <summary>
        /// Writes the viewer body: the onload call into loadPages, a toolbar with Next, a page box
        /// and Prev, and the pageViewer iframe the script loads pages into. The ids used here are
        /// the ones the script and stylesheet look up, so renaming one needs the same change in
        /// WriteDocumentViewerScript or WriteIndexCssStyle.
        /// </summary>
        private static void WriteIndexHtmlBody(XmlWriter xmlWriter, Document doc)
        {
			string pageWidth;
			string pageHeight;
			GetPageWidthAndHeight(doc, out pageWidth, out pageHeight);

            HtmlTag body = new HtmlTag("body");
            // With 12 pages of 816 by 1056 this becomes loadPages(12,816,1056); the sizes go in
            // unquoted, so the script reads them as numbers.
            body.AddAttribute("onload", "loadPages("+doc.Pages.Count.ToString()+","+pageWidth+","+pageHeight+")");
            body.StartTag(xmlWriter);
            {
                HtmlTag toolbar = new HtmlTag("div");
                toolbar.AddAttribute("class","toolbar");

                toolbar.StartTag(xmlWriter);
                {
                    HtmlTag div = new HtmlTag("div");
                    div.AddAttribute("id","nav");
                    div.StartTag(xmlWriter);
                    {
                        HtmlTag nav = new HtmlTag("div");
                        nav.AddAttribute("id","navlist");
                        nav.StartTag(xmlWriter);
                        {
                            HtmlTag ul = new HtmlTag("ul");
                            ul.StartTag(xmlWriter);
                            {
                                // The stylesheet floats the anchors and the page box right, so
                                // they appear in reverse of this order: Prev, page box, Next from
                                // left to right.
                                HtmlTag nextItem = new HtmlTag("li");
                                nextItem.AddAttribute("onclick", "next()");
                                nextItem.StartTag(xmlWriter);
                                {
                                    HtmlTag a = new HtmlTag("a");
                                    a.AddAttribute("href","#");
                                    a.StartTag(xmlWriter);
                                    a.WriteRawData(xmlWriter, "Next");
                                    a.EndTag(xmlWriter);
                                }
                                nextItem.EndTag(xmlWriter);
                                HtmlTag pageNumberItem = new HtmlTag("li");
                                pageNumberItem.StartTag(xmlWriter);
                                {
                                    // The box shows "n of total" and also takes typed input;
                                    // DeleteInput empties it on focus or click, and Enter calls
                                    // gotopage through the script's key handler.
                                    HtmlTag input = new HtmlTag("input");
                                    input.AddAttribute("type", "text");
                                    input.AddAttribute("id", "pageNumber");
                                    input.AddAttribute("action", "");
                                    input.AddAttribute("onfocus", "DeleteInput()");
                                    input.AddAttribute("onclick", "DeleteInput()");
                                    input.StartTag(xmlWriter);
                                    input.EndTag(xmlWriter);
                                }
                                pageNumberItem.EndTag(xmlWriter);
                                HtmlTag prevItem = new HtmlTag("li");
                                prevItem.AddAttribute("onclick", "prev()");
                                prevItem.StartTag(xmlWriter);
                                {
                                    HtmlTag a = new HtmlTag("a");
                                    a.AddAttribute("href", "#");
                                    a.StartTag(xmlWriter);
                                    a.WriteRawData(xmlWriter, "Prev");
                                    a.EndTag(xmlWriter);
                                }
                                prevItem.EndTag(xmlWriter);
                            }
                            ul.EndTag(xmlWriter);
                        }
                        nav.EndTag(xmlWriter);
                    }
                    div.EndTag(xmlWriter);
                }
                toolbar.EndTag(xmlWriter);
                HtmlTag viewerDiv = new HtmlTag("div");
                viewerDiv.StartTag(xmlWriter);
                {
                    // The script sets this iframe's src to each page; the text inside shows only
                    // in browsers that do not render iframes.
                    HtmlTag iframe = new HtmlTag("iframe");
                    iframe.AddAttribute("id", "pageViewer");
                    iframe.AddAttribute("scrolling", "yes");
					iframe.AddAttribute("style","width:100%; height:1500px");
					iframe.StartTag(xmlWriter);
                    iframe.WriteRawData(xmlWriter, "test page container");
                    iframe.EndTag(xmlWriter);
                }
                viewerDiv.EndTag(xmlWriter);
                HtmlTag span = new HtmlTag("span");
                span.StartTag(xmlWriter);
                span.EndTag(xmlWriter);
            }
            body.EndTag(xmlWriter);
        }

        /// <summary>
        /// Renders each page of doc to pages\page{n}.html with n counting from 1, and gathers
        /// shared files in pages\resources: embedded scripts and stylesheets, pageStyle.css, and
        /// the byte arrays rendering adds to imgStreams. Those arrays are held across all pages and
        /// written after the last one, one file per key under the key's file-name part. A page that
        /// throws is logged, still written with whatever rendering produced, and marked failed.
        /// </summary>
        private static void WriteHtmlPages(Document doc, string htmlOutDir, List<HtmlPerformancePoint> htmlPerformancePoints)
        {
            string outputPath = Path.Combine(htmlOutDir, "pages");
            if (!Directory.Exists(outputPath))
                Directory.CreateDirectory(outputPath);

            // ResourcePath is where files are written; ResourcePrefix is the URL the page files
            // use for that same folder, which works because the pages sit directly above it.
            var ResourcePath = Path.Combine(outputPath, "resources");
            var ResourcePrefix = @"./resources";
            string ResourceId = "RallaRen.DocumentConversion.HtmlOutput.Resources";


            //include kendo resources as needed
            foreach (string name in new string[] { "PageJs.js", "jquery.min.js", "kendo.all.min.js", "kendo.common.min.css", "kendo.dataviz.default.min.css", "kendo.dataviz.min.css", "kendo.default.min.css" })
            {
                // Source + target 
                string pageResourcePath = Path.Combine(ResourcePath, name);
                // Embedded names are ResourceId + "." + file name, e.g.
                // RallaRen.DocumentConversion.HtmlOutput.Resources.jquery.min.js.
                string pageResourceId = ResourceId + "." + name;

                // Copy the resource to the target output stream
                HtmlUtils.WritePageResource(pageResourcePath, pageResourceId);
            }


            //write styles including pageStyle
            string styleFile = Path.Combine(ResourcePath, "pageStyle.css");
            string StyleHref = ResourcePrefix  +  "/pageStyle.css";
            // CssUtils writes pageStyle.css first; the block below reopens it in Append mode, so
            // these rules follow the generated ones and win over them at equal specificity.
            CssUtils.WritePageCssStyle(styleFile);



            using (var stream = File.Open(styleFile, FileMode.Append, FileAccess.Write))
            {
                using (StreamWriter styleStreamWriter = new StreamWriter(stream))
                {
                    styleStreamWriter.WriteLine();
                    styleStreamWriter.WriteLine("body { background:lightgray }");
                    styleStreamWriter.WriteLine(".PageFrame { border:1px solid black; }");
                    styleStreamWriter.WriteLine(".HighlightDocumentViewerSearchTerm { background-color: rgb(176,224,230); background-color: rgba(176,224,230,0.5) }");
                }
            }                


            //write pages
            Dictionary<string, byte[]> imgStreams = new Dictionary<string, byte[]>();

            // p is 0-based; file names, log lines and the viewer use p + 1, while the performance
            // point keeps p.
            for (int p = 0; p < doc.Pages.Count; ++p)
            {
                // Timing starts before the file is opened, so file creation and the wrapper writes
                // count toward the page time.
                DateTime startConvTime = DateTime.Now;
                bool hasFailed = false;
                using (Stream outputStream = File.Open(Path.Combine(outputPath, String.Format("page{0}.html", p + 1)), FileMode.Create, FileAccess.Write))
                {
                    
                    //capture pages and render
                    // Direct page rendering
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // tmpWriter writes to the same page file that ConvertSinglePage also
                        // receives; the wrapper is built from memoryStream after rendering
                        // returns.
                        using (XmlWriter tmpWriter = XmlWriter.Create(outputStream))
                        {
                            try
                            {
                                string jsRelativePath = ResourcePrefix + @"/pageJs.js";
                                HtmlRenderer.ConvertSinglePage(doc.Pages[p], ResourcePrefix, StyleHref , jsRelativePath, memoryStream, imgStreams, outputStream);
                            }
                            catch (Exception e)
                            {
                                // The failure is recorded, not rethrown, so the remaining pages
                                // still render; hasFailed later skips the size measurements.
                                hasFailed = true;
                                Console.WriteLine("Exception thrown when processing file {0} (page {1}): {2}.", Path.GetFileName(doc.FileName), p + 1, e.Message);
                            }

                            // The buffer is read even after a failure, so a failed page gets
                            // whatever markup came before the exception, possibly none.
                            var content = memoryStream.ToArray();

                            //wrap content
                            WriteHtmlDocType(tmpWriter);
                            tmpWriter.WriteStartElement("html");

                            tmpWriter.WriteStartElement("head");
                            WriteKendoResources(ResourcePrefix, tmpWriter);
                            tmpWriter.WriteEndElement();
                            tmpWriter.WriteStartElement("body");
                            //write content here
                            tmpWriter.WriteRaw(Encoding.UTF8.GetString(content));

                            tmpWriter.WriteEndElement(); //body
                            tmpWriter.WriteEndElement(); //html

            
                            TimeSpan pageRenderingTime = DateTime.Now - startConvTime;
                            Console.WriteLine("Page {0} converted in {1} ms", p + 1, pageRenderingTime.TotalMilliseconds);
                        }
                    }

                }
                // The page file is measured once it is written and closed.
                if (htmlPerformancePoints != null)
                {
                    CollectPageDataPoints(p, outputPath, startConvTime, hasFailed, htmlPerformancePoints);
                }
            }

            // Each key is reduced to its file name, so all entries land directly in
            // pages\resources and two keys with the same file name end as one file.
            foreach (string name in imgStreams.Keys)
            {
                using (Stream outputStream = File.Open(Path.Combine(ResourcePath, Path.GetFileName(name)), FileMode.Create, FileAccess.Write))
                {
                    outputStream.Write(imgStreams[name], 0, imgStreams[name].Length);
                }
            }

        }

        /// <summary>
        /// For jQuery, kendo.all and four Kendo stylesheets, in that order, copies the embedded
        /// resource to outputDir and writes a link through HtmlUtils whose URL is the same path
        /// with backslashes turned into slashes. Called with ResourcePrefix,
        /// Path.Combine("./resources", "jquery.min.js") gives ./resources\jquery.min.js and the
        /// link ./resources/jquery.min.js. jQuery is linked before kendo.all, which depends on it.
        /// This runs for every page, so the files are rewritten each time.
        /// </summary>
        private static void WriteKendoResources(string outputDir, XmlWriter xw)
        {
           
            string filePath = Path.Combine(outputDir, "jquery.min.js");
             string href = filePath.Replace("\\", "/");

             string linkResourceId = @"RallaRen.DocumentConversion.HtmlOutput.Resources.jquery.min.js";
            HtmlUtils.WritePageResource(filePath, linkResourceId);
            HtmlUtils.WriteJSLink(xw, href);

            filePath = Path.Combine(outputDir, "kendo.all.min.js");
            href = filePath.Replace("\\", "/");

            linkResourceId = @"RallaRen.DocumentConversion.HtmlOutput.Resources.kendo.all.min.js";
            HtmlUtils.WritePageResource(filePath, linkResourceId);
            HtmlUtils.WriteJSLink(xw, href);

            filePath = Path.Combine(outputDir, "kendo.common.min.css");
            href = filePath.Replace("\\", "/");

            linkResourceId = @"RallaRen.DocumentConversion.HtmlOutput.Resources.kendo.common.min.css";
            HtmlUtils.WritePageResource(filePath, linkResourceId);
            HtmlUtils.WriteCssLink(xw, href);

            filePath = Path.Combine(outputDir, "kendo.dataviz.default.min.css");
            href = filePath.Replace("\\", "/");

            linkResourceId = @"RallaRen.DocumentConversion.HtmlOutput.Resources.kendo.dataviz.default.min.css";
            HtmlUtils.WritePageResource(filePath, linkResourceId);
            HtmlUtils.WriteCssLink(xw, href);

            filePath = Path.Combine(outputDir, "kendo.dataviz.min.css");
            href = filePath.Replace("\\", "/");

            linkResourceId = @"RallaRen.DocumentConversion.HtmlOutput.Resources.kendo.dataviz.min.css";
            HtmlUtils.WritePageResource(filePath, linkResourceId);
            HtmlUtils.WriteCssLink(xw, href);

            filePath = Path.Combine(outputDir, "kendo.default.min.css");
            href = filePath.Replace("\\", "/");

            linkResourceId = @"RallaRen.DocumentConversion.HtmlOutput.Resources.kendo.default.min.css";
            HtmlUtils.WritePageResource(filePath, linkResourceId);
            HtmlUtils.WriteCssLink(xw, href);

        }

        /// <summary>
        /// Adds one point per call, timed from startConvTime to now. For a page that did not fail
        /// and whose file exists, it reads the file back as UTF-8 and fills the plain and
        /// compressed sizes plus the count and size of the files the page references. Failed pages
        /// keep only number, time and Failed.
        /// </summary>
        private static void CollectPageDataPoints(int pageNumber, string outputPath, DateTime startConvTime, bool hasFailed, List<HtmlPerformancePoint> performancePoints)
        {
            DateTime endConvTime = DateTime.Now;
            HtmlPerformancePoint htmlPerfPt = new HtmlPerformancePoint();
            htmlPerfPt.PageNumber = pageNumber;
            htmlPerfPt.PageConversionTime = (endConvTime - startConvTime).TotalMilliseconds;
            htmlPerfPt.Failed = hasFailed;
            if (!hasFailed)
            {
                string pageFilePath = Path.Combine(outputPath, "page" + (pageNumber + 1).ToString() + ".html");
                if (File.Exists(pageFilePath))
                {
                    using (Stream pageFile = new FileStream(pageFilePath, FileMode.Open))
                    {
                        UTF8Encoding temp = new System.Text.UTF8Encoding();
                        String pageContent = new StreamReader(pageFile, temp).ReadToEnd();

                        //Size of the page
                        htmlPerfPt.PageSize = ((double) pageContent.Length) / 1024;

                        //Size of the compressed page
                        using (Stream compressedPageFile = new DeflaterOutputStream(new MemoryStream(), new Deflater(1)))
                        {
                            byte[] buffer = Encoding.UTF8.GetBytes(pageContent);
                            compressedPageFile.Write(buffer, 0, buffer.Length);
                            compressedPageFile.Flush();
                            ((DeflaterOutputStream) compressedPageFile).Finish();
                            htmlPerfPt.PageCompressedSize = ((double) compressedPageFile.Length)/1024;
                        }
                        
                        //Sizes and number of resources
                        int linkIdx = 0;
                        int idx = 0;
                        string hrefDelimiter = @"&quot;";
                        do
                        {
                            linkIdx = pageContent.IndexOf(hrefDelimiter, idx);
                            if (linkIdx != -1)
                            {
                                linkIdx = linkIdx + hrefDelimiter.Length;
                                idx = pageContent.IndexOf(hrefDelimiter, linkIdx);
                                if (idx != -1)
                                {
                                    string href = pageContent.Substring(linkIdx, idx - linkIdx);
                                    string fileName = Path.Combine(outputPath, href);
                                    fileName = fileName.Replace(@"/", @"\");
                                    if (File.Exists(fileName))
                                    {
                                        FileInfo fi = new FileInfo(fileName);
                                        htmlPerfPt.PageResourceSize += fi.Length / 1024;
                                        htmlPerfPt.PageResourceCount += 1;
                                    }
                                    // Searching resumes after the closing entity, so text lying
                                    // between two quoted values is never taken as a path.
                                    idx = idx + hrefDelimiter.Length;
                                } 
                            }
                        } while (linkIdx >= 0);
                    }
                }
            }

            performancePoints.Add(htmlPerfPt);
        }
        #endregion
    }
}
