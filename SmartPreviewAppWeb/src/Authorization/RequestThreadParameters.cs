/*
 * Carries one document's permission check to AuthorizationManager.IsAuthorizedCall: the security
 * context arrives as JSON, together with the document path. Reset starts unsignalled, and
 * IsAuthorizedCall sets it when the check ends, after which Result can be read. Disposing the
 * object releases the wait handle.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using SmartPreview.Common.Utils;

namespace SmartPreviewAppWeb.Authorization
{
    /// <summary>
    /// Holds parameters to be passed to the retrieval permission task
    /// </summary>
    public class RequestThreadParameters : IDisposable
    {

        private readonly ManualResetEvent _reset;
        private readonly SecurityContext _securityContext;
        private readonly string _documentPath;
        private bool _disposed;
        public SecurityContext SecurityContext => _securityContext;
        public string DocumentPath => _documentPath;
        public bool Result { get; set; }
        public ManualResetEvent Reset { get { return _reset; } }

        public RequestThreadParameters(string securityContextJson, string documentPath)
        {
            try
            {
                _securityContext = JsonConvert.DeserializeObject<SecurityContext>(securityContextJson);
            }
            catch (JsonSerializationException ex)
            {
                // Only JsonSerializationException is wrapped into ArgumentException; other
                // exceptions from deserialization propagate unchanged.
                throw new ArgumentException($"Invalid security json format - Inner Exception {ex}" );
            }
            _documentPath = documentPath;
            Result = false;
            _reset = new ManualResetEvent(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Within this class it is only called with true, so the wait handle is released only
        /// through Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_reset != null)
                    {
                        _reset.Dispose();
                    }
                }
                _disposed = true;
            }
        }
    }
}
