/*
 * SOAP client proxy for a SharePoint portal query web service, sending each operation by name
 * through the base class's Invoke, BeginInvoke and EndInvoke. Each operation has a blocking form
 * and a Begin/End pair. Setting Url to an https address replaces the process-wide
 * ServicePointManager.ServerCertificateValidationCallback with one that accepts only error-free
 * certificates, after saving the previous callback. Setting a non-https Url, or disposing the
 * proxy, puts the saved callback back. Because that callback is static, the swap affects every
 * HTTPS request in the application domain while it is in place, not only this proxy's requests.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Data;
using System.ComponentModel;
using System;
using System.Net.Security;
using RallaRen.Web.Services;

namespace RallaRen.Longitude.SharepointProvider {
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="QueryServiceSoap", Namespace="http://microsoft.com/webservices/SharePointPortalServer/WebQueryService")]
    public class SpsSearchWS : FixedSoapHttpClientProtocol {
        /// <summary>
        /// Callback that was active before this instance installed its own. Null means this
        /// instance has not replaced the global callback; that state stops a second install and
        /// makes a restore without an install do nothing.
        /// </summary>
        private RemoteCertificateValidationCallback defaultCertificateValidationCallback = null;       
        /// <remarks/>
        public SpsSearchWS() {}

        /// <summary>
        /// Customized url getter\setter which is adding functionality for setting\releasing custom certificate policy.
        /// </summary>
        public new string Url
        {
            get
            {
                return base.Url;
            }
            set
            {
                // A null, relative or malformed value is treated as non-https, because IsHttps
                // returns false for it, so it restores any saved callback.
                if (IsHttps(value))
                {
                    // set custom certificate validation
                    SetAcceptAllCertificatePolicy();
                }
                else
                {
                    SetDefaultCertificatePolicy();
                }
                // The base URL is stored only after the policy switch, so an exception in the
                // switch leaves the old URL in place.
                base.Url = value;
            }
        }

        /// <summary>
        /// Determines whether the specified URL is HTTPS protocol.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns>
        ///   <c>true</c> if the specified URL is HTTPS protocol; otherwise, <c>false</c>.
        /// </returns>
        private bool IsHttps(string url)
        {
            // Any exception from the Uri constructor, for example on null or an unparsable string,
            // is swallowed and yields false.
            bool res = false;
            try {
                Uri uri = new Uri(url);
                res = Uri.UriSchemeHttps == uri.Scheme;
            } catch{}
            return res;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">If true, disposes managed and unmanaged resources. If false, disposes only unmanaged resources.</param>
        /// <remarks>
        /// Releases unmanaged and - optionally - managed resources.
        /// </remarks>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Restores the global callback after base disposal; if this instance never installed
            // one, the call does nothing.
            SetDefaultCertificatePolicy();
        }

        /// <summary>
        /// Set custom certificate verification.
        /// </summary>
        private void SetAcceptAllCertificatePolicy()
        {
            // The guard keeps the first saved value. Without it, a second https assignment would
            // save this instance's own lambda as the default and lose the earlier callback.
            if (defaultCertificateValidationCallback == null)
            {
                defaultCertificateValidationCallback = ServicePointManager.ServerCertificateValidationCallback;                
                // The lambda ignores the sender, certificate and chain arguments and accepts only
                // when SslPolicyErrors is None, which matches the framework's decision when no
                // callback is set.
                ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => errors == SslPolicyErrors.None;                                                 
            }
        }

        /// <summary>
        /// Set default certificate verification.
        /// </summary>
        private void SetDefaultCertificatePolicy()
        {
            if (defaultCertificateValidationCallback != null)
            {
                // Clearing the field after restoring lets a later https Url install the callback
                // again.
                ServicePointManager.ServerCertificateValidationCallback = defaultCertificateValidationCallback;
                defaultCertificateValidationCallback = null; 
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:Microsoft.Search/Query", RequestNamespace="urn:Microsoft.Search", ResponseNamespace="urn:Microsoft.Search", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string Query(string queryXml) {
            // Arguments go in parameter order. The single return value comes back as results[0]
            // and is cast to string.
            object[] results = this.Invoke("Query", new object[] {
                        queryXml});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginQuery(string queryXml, System.AsyncCallback callback, object asyncState) {
            // Starts the same call without blocking. Callback and asyncState pass through
            // unchanged, and the returned IAsyncResult must be given to EndQuery to get the
            // result.
            return this.BeginInvoke("Query", new object[] {
                        queryXml}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndQuery(System.IAsyncResult asyncResult) {
            // Blocks until the call started by BeginQuery completes, then casts the first result
            // to string.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:Microsoft.Search/Registration", RequestNamespace="urn:Microsoft.Search", ResponseNamespace="urn:Microsoft.Search", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string Registration(string registrationXml) {
            // Same pattern as Query, with the registration XML as the only argument.
            object[] results = this.Invoke("Registration", new object[] {
                        registrationXml});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginRegistration(string registrationXml, System.AsyncCallback callback, object asyncState) {
            // Non-blocking form; pass the returned IAsyncResult to EndRegistration.
            return this.BeginInvoke("Registration", new object[] {
                        registrationXml}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndRegistration(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:Microsoft.Search/Status", RequestNamespace="urn:Microsoft.Search", ResponseNamespace="urn:Microsoft.Search", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string Status() {
            // The operation takes no parameters, so an empty argument array is sent.
            object[] results = this.Invoke("Status", new object[0]);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginStatus(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Status", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public string EndStatus(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://microsoft.com/webservices/SharePointPortalServer/WebQueryService/GetPortalSearchInfo" +
            "", RequestNamespace="http://microsoft.com/webservices/SharePointPortalServer/WebQueryService", ResponseNamespace="http://microsoft.com/webservices/SharePointPortalServer/WebQueryService", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetPortalSearchInfo() {
            // This operation and QueryEx use the WebQueryService namespace as their SOAP action,
            // while Query, Registration and Status use the urn:Microsoft.Search action.
            object[] results = this.Invoke("GetPortalSearchInfo", new object[0]);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetPortalSearchInfo(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetPortalSearchInfo", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public string EndGetPortalSearchInfo(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://microsoft.com/webservices/SharePointPortalServer/WebQueryService/QueryEx", RequestNamespace="http://microsoft.com/webservices/SharePointPortalServer/WebQueryService", ResponseNamespace="http://microsoft.com/webservices/SharePointPortalServer/WebQueryService", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet QueryEx(string queryXml) {
            // The response is read as a DataSet rather than a string; the cast throws if
            // results[0] is not a DataSet.
            object[] results = this.Invoke("QueryEx", new object[] {
                        queryXml});
            return ((System.Data.DataSet)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginQueryEx(string queryXml, System.AsyncCallback callback, object asyncState) {
            // Non-blocking form of QueryEx; EndQueryEx returns the DataSet.
            return this.BeginInvoke("QueryEx", new object[] {
                        queryXml}, callback, asyncState);
        }
        
        /// <remarks/>
        public System.Data.DataSet EndQueryEx(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((System.Data.DataSet)(results[0]));
        }        
    }
}
