using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using SmartPreview.Common.Utils;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using SmartPreviewService.Logging;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Xsl;
using System.Net.Http;
using SmartPreviewService.Fetchers.Sinequa.Schema;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using System.Web.UI;
using System.Diagnostics;
using System.Dynamic;

namespace SmartPreviewService.Fetchers.Sinequa
{
    /// <summary>
    /// Acts both as the fetcher that builds previews and as the provider of its own configuration
    /// control.
    /// </summary>
    public class SinequaFetcher : Fetcher, ICutomFetcherUI
    {
        /// <summary>
        /// Filled once in the constructor and read by every request, transform and control call;
        /// keys that are not passed keep the SinequaConfiguration defaults.
        /// </summary>
        private SinequaConfiguration _sinequaSettings;
        /// <summary>
        /// Put into both password fields of the control; ExtractSettings reads a field still equal
        /// to it as unchanged and keeps the stored password.
        /// </summary>
        private const string FakePassword = "*************************************";

        /// <summary>
        /// Copies each known key from the name/value pairs into _sinequaSettings. Any exception is
        /// logged and not rethrown, so the fetcher is still built with the keys read before the
        /// failure.
        /// </summary>
        public SinequaFetcher(List<NameValuePair<string, object>> parameters)
        {
            try
            {
                _sinequaSettings = new SinequaConfiguration();
                if (parameters.Exists(p => p.Key.Equals("SinequaUrl", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.SinequaUrl = parameters.Where(p => p.Key.Equals("SinequaUrl")).First().Value.ToString();
                if (parameters.Exists(p => p.Key.Equals("NtlmUsername", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.NTLMUsername = parameters.Where(p => p.Key.Equals("NtlmUsername")).First().Value.ToString();
                if (parameters.Exists(p => p.Key.Equals("NtlmPassword", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.NTLMPassword = parameters.Where(p => p.Key.Equals("NtlmPassword")).First().Value.ToString();
                if (parameters.Exists(p => p.Key.Equals("ApiDomain", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.APIDomain = parameters.Where(p => p.Key.Equals("ApiDomain")).First().Value.ToString();
                if (parameters.Exists(p => p.Key.Equals("ApiUsername", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.APIUsername = parameters.Where(p => p.Key.Equals("ApiUsername")).First().Value.ToString();
                if (parameters.Exists(p => p.Key.Equals("ApiPassword", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.APIPassword = parameters.Where(p => p.Key.Equals("ApiPassword")).First().Value.ToString();
                if (parameters.Exists(p => p.Key.Equals("ProfileName", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.ProfileName = parameters.Where(p => p.Key.Equals("ProfileName")).First().Value.ToString();
                if (parameters.Exists(p => p.Key.Equals("DocUrlPropertyName", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.DocUrlPropertyName = parameters.Where(p => p.Key.Equals("DocUrlPropertyName")).First().Value.ToString();
                // Comma-separated and without empty entries, so "title,,filename" gives
                // ["title","filename"]; this order is the order of the XML elements.
                if (parameters.Exists(p => p.Key.Equals("PropsToIncludeSettingName", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.PropsToInclude = parameters.Where(p => p.Key.Equals("PropsToIncludeSettingName")).First().Value.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (parameters.Exists(p => p.Key.Equals("XslPath", StringComparison.InvariantCultureIgnoreCase)))
                    _sinequaSettings.XslPath = parameters.Where(p => p.Key.Equals("XslPath")).First().Value.ToString();
            }
            catch (Exception e)
            {
                PreviewLogger.Instance.Error("[SinequaFetcher] error: ", e);
            }
        }

        public override FetcherItemResponseMessage GetSearchItemData(FetcherRequestItemData requestItem)
        {
            try
            {
                // The query matches on the configured URL column, so a normal result holds one
                // document.
                var sinequaResult = RunQuery(requestItem.DocumentUri);

                // When the result has no Docs, GenerateXML returns null; the transform then fails
                // inside GenerateHTLM, which logs it and returns an empty stream, so the response
                // has an empty body and no exception.
                var inputSinequaXML = GenerateXML(sinequaResult);
                var memoryStream = GenerateHTLM(inputSinequaXML);
                var documentNameWithoutExtension = string.Empty;

                // The "filename" property names the output only when exactly one document came
                // back; for "report.pdf" the name is "report.html".
                if (sinequaResult.Result != null && sinequaResult.Result.Docs != null && sinequaResult.Result.Docs.Count == 1 && sinequaResult.Result.Docs[0].DocumentInfo.ContainsKey("filename")) //It should never return multiple documents.
                {
                    documentNameWithoutExtension = $"{Path.GetFileNameWithoutExtension(sinequaResult.Result.Docs[0].DocumentInfo["filename"].ToString())}.html";
                }
                else
                {
                    var documentUrl = new Uri(requestItem.DocumentUri);
                    documentNameWithoutExtension = $"{Path.GetFileNameWithoutExtension(documentUrl.AbsolutePath)}.html";
                    PreviewLogger.Instance.Warn($"[SinequaFetcher][GetSearchItemData] Could not find file name property in Sinequa result. Extracted file name from URI: {documentNameWithoutExtension}");
                }

                return new FetcherItemResponseMessage(new FetcherItemMetaData(documentNameWithoutExtension), memoryStream);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Each catch logs and rethrows so the caller still gets the failure; an access
                // failure is logged only as a warning.
                PreviewLogger.Instance.Warn("[SinequaFetcher][GetSearchItemData] UnauthorizedAccessException: " + ex?.ToString());
                throw ex;
            }
            catch (WebException webException)
            {
                PreviewLogger.Instance.Error("[SinequaFetcher][GetSearchItemData] WebException: ", webException);
                throw webException;
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[SinequaFetcher][GetSearchItemData] Error: ", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the request, posts it, times the round trip and the deserialization separately,
        /// and returns the parsed result even when Sinequa reports an error.
        /// </summary>
        public SinequaResult RunQuery(string documentUri)
        {
            var stopWatch = Stopwatch.StartNew();
            PreviewLogger.Instance.Debug("[SinequaFetcher] RunQuery");

            var sinequaResult = new SinequaResult();
            // The API domain, user and password go in the JSON body, separate from the network
            // credentials MakePostRequest uses; the empty text means only the selection below
            // filters results.
            var sinequaRequest = new SinequaRequest
            {
                method = "search.profile",
                domain = _sinequaSettings.APIDomain,
                user = _sinequaSettings.APIUsername,
                password = _sinequaSettings.APIPassword,
                profile = _sinequaSettings.ProfileName,
                responseType = "SearchResult",
                query = new SinequaQuery
                {
                    text = string.Empty,
                    additionalSelectClause = "text"
                }
            };

            // Exact-match filter: the configured URL column must equal documentUri.
            sinequaRequest.query.selections.Add(new Schema.QuerySelection() { column = _sinequaSettings.DocUrlPropertyName, type = "simple", op = "eq", value = documentUri });

            var jsonRequest = JsonConvert.SerializeObject(sinequaRequest);
            var jsonResult = MakePostRequest(jsonRequest);

            stopWatch.Stop();
            PreviewLogger.Instance.Debug($"[SinequaFetcher-RunQuery] Response retrieved in {stopWatch.ElapsedMilliseconds} ms.");
            // Restart zeroes the elapsed time, so the next log covers only the JSON
            // deserialization.
            stopWatch.Restart();

            sinequaResult = JsonConvert.DeserializeObject<SinequaResult>(jsonResult, new Newtonsoft.Json.Converters.IsoDateTimeConverter());
            PreviewLogger.Instance.Debug($"[SinequaFetcher-RunQuery] Translated json to SinequaResult in {stopWatch.ElapsedMilliseconds} ms.");

            // An "error" result is only logged; callers go on and use whatever Result it holds.
            if (sinequaResult.methodresult.ToLower() == "error")
            {
                PreviewLogger.Instance.Error($"[SinequaFetcher] Response failed with an invalid access error message: '{sinequaResult.ErrorCodeText}' - '{sinequaResult.ErrorMessage}'");
            }

            return sinequaResult;
        }

        /// <summary>
        /// Posts the JSON body to the server's /xrest endpoint and returns the raw response text;
        /// failures are logged and rethrown.
        /// </summary>
        private string MakePostRequest(string jsonRequest)
        {
            string url = _sinequaSettings.SinequaUrl.TrimEnd('/') + "/xrest";

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                // HttpWebRequest answers the server's authentication challenge with these network
                // credentials.
                request.Credentials = new NetworkCredential(_sinequaSettings.NTLMUsername, _sinequaSettings.NTLMPassword);

                // The writer must be disposed before GetResponse so the body is flushed and the
                // request stream closed.
                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    PreviewLogger.Instance.Debug($"[PostRequest] Writing request body for {url} ({jsonRequest.Length} characters).");
                    streamWriter.Write(jsonRequest);
                }

                PreviewLogger.Instance.Debug("[PostRequest] Retrieving response from " + url);
                // A non-success HTTP status throws WebException here, which is logged here and
                // again in GetSearchItemData.
                var response = (HttpWebResponse)request.GetResponse();
                var responseJson = new StreamReader(response.GetResponseStream()).ReadToEnd();
                // The full response body is written to the debug log.
                PreviewLogger.Instance.Debug("[PostRequest] Response retrieved: " + responseJson);
                return responseJson;
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[PostRequest] Error: " + ex.ToString());
                throw ex;
            }
        }

        private string GenerateXML(SinequaResult sinequaResult)
        {
            if (sinequaResult.Result == null || sinequaResult.Result.Docs == null)
                return null;

            string result = string.Empty;

            try
            {
                var documentsProperties = sinequaResult.Result.Docs;
                // Only the first document is used; an empty Docs list makes properties null, which
                // ends in the catch and gives an empty string.
                var properties = documentsProperties.FirstOrDefault().DocumentInfo;

                using (StringWriter sw = new StringWriter())
                {
                    using (XmlWriter writer = XmlWriter.Create(sw))
                    {
                        writer.WriteStartElement("document");

                        // Elements follow PropsToInclude order; names missing from the metadata
                        // are warned about and skipped, not written empty.
                        foreach (var propertyName in _sinequaSettings.PropsToInclude)
                        {
                            if (properties.ContainsKey(propertyName))
                            {
                                // This property holds a nested object, so only its "text" value is
                                // written, as a <text> element, and not the whole object.
                                if (propertyName.ToLowerInvariant() == "additionnalselectdata")
                                {
                                    var textNodePropName = "text";
                                    writer.WriteElementString(textNodePropName, properties[propertyName][textNodePropName].ToString());
                                }
                                else
                                {
                                    // The property name becomes the element name, so a name that
                                    // is not a valid XML name throws and the method returns an
                                    // empty string.
                                    writer.WriteElementString(propertyName, properties[propertyName].ToString());
                                }
                            }
                            else
                            {
                                PreviewLogger.Instance.Warn($"[SinequaFetcher][GenerateXML] The '{propertyName}' property was not found in the matadata of the returned document.");
                            }
                        }

                        writer.WriteEndElement();
                        // Flushing before sw.ToString() makes the written XML appear in the
                        // returned string.
                        writer.Flush();
                    }

                    result = sw.ToString();
                }
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[SinequaFetcher] Error while generating the XML. Original error: ", ex);
            }

            return result;
        }

        /// <summary>
        /// Applies the stylesheet at XslPath to the XML and returns the HTML in a stream; on any
        /// failure it logs and returns the stream as it stands, often empty.
        /// </summary>
        private MemoryStream GenerateHTLM(string inputXML)
        {
            var memoryStream = new MemoryStream();
            // The stylesheet is loaded again from disk on every call.
            XslCompiledTransform xlst = new XslCompiledTransform();

            try
            {
                xlst.Load(_sinequaSettings.XslPath);

                using (StringReader stringReader = new StringReader(inputXML))
                using (XmlReader xmlReader = XmlReader.Create(stringReader))
                {
                    // Null means no XSLT parameters; the output goes straight into memoryStream.
                    xlst.Transform(xmlReader, null, memoryStream);
                }

                // Rewound so the consumer reads the HTML from the start.
                memoryStream.Position = 0;
            }
            catch (Exception ex)
            {
                PreviewLogger.Instance.Error("[SinequaFetcher] Error while generating the HTML. Original error: ", ex);
            }

            return memoryStream;
        }

        public Control BuildCustomControl(configurationFetcher fetcherConfig)
        {
            SinequaConfiguration config = new SinequaConfiguration(fetcherConfig);

            // Both real passwords are replaced before the control is built, so the control never
            // gets them.
            config.APIPassword = SinequaFetcher.FakePassword;
            config.NTLMPassword = SinequaFetcher.FakePassword;

            return new SinequaFetcherControl(config);
        }

        /// <summary>
        /// Builds "Key:value" pairs joined by ";" under the key names the constructor reads; each
        /// value passes through Util.EscapeSpecialCharacters.
        /// </summary>
        public string ExtractSettings(string prefix, NameValueCollection parameters, List<NameValuePair<string, object>> existingSettings = null)
        {
            var settings = new List<string>();

            settings.Add($"SinequaUrl:{Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.SINEQUA_URL_TEXTBOX_ID])}");
            settings.Add($"NtlmUsername:{Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.NTLM_USERNAME_TEXTBOX_ID])}");
            // If the submitted NTLM password equals FakePassword and existingSettings exists, the
            // stored value is kept; otherwise the submitted text replaces it. Without
            // existingSettings a masked value is saved as given.
            var ntlmPassword = existingSettings != null && Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.NTLM_PASSWORD_TEXTBOX_ID]) == FakePassword ? Util.EscapeSpecialCharacters(Util.GetSpecificParameter(existingSettings, "NtlmPassword")) : Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.NTLM_PASSWORD_TEXTBOX_ID]);
            settings.Add($"NtlmPassword:{ntlmPassword}");
            settings.Add($"ApiDomain:{Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.API_DOMAIN_TEXTBOX_ID])}");
            settings.Add($"ApiUsername:{Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.API_USERNAME_TEXTBOX_ID])}");
            // Same rule as the NTLM password, applied to the API password.
            var apiPassword = existingSettings != null && Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.API_PASSWORD_TEXTBOX_ID]) == FakePassword ? Util.EscapeSpecialCharacters(Util.GetSpecificParameter(existingSettings, "ApiPassword")) : Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.API_PASSWORD_TEXTBOX_ID]);
            settings.Add($"ApiPassword:{apiPassword}");
            settings.Add($"ProfileName:{Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.PROFILE_NAME_TEXTBOX_ID])}");
            settings.Add($"DocUrlPropertyName:{Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.DOC_URL_PROP_NAME_TEXTBOX_ID])}");
            settings.Add($"PropsToIncludeSettingName:{Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.PROPS_TO_INCLUDE_TEXTBOX_ID])}");
            settings.Add($"XslPath:{Util.EscapeSpecialCharacters(parameters[SinequaFetcherControl.XSL_PATH_TEXTBOX_ID])}");

            // For example two pairs give "SinequaUrl:u;NtlmUsername:n".
            return string.Join(";", settings);
        }
    }
}
