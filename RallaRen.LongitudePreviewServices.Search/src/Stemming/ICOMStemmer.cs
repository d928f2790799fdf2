using System;
using System.Runtime.InteropServices;

namespace RallaRen.LongitudePreviewServices.Search.Stemming
{
    /// <summary>
    /// ICOMStemmer interface.
    /// </summary>
    [ComImport]
    [Guid("efbaf140-7f42-11ce-be57-00aa0051fe20")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICOMStemmer
    {
        /// <summary>Init method.</summary>
        /// <param name="ulMaxTokenSize">UL max token size.</param>
        /// <param name="pfLicense">Pf license.</param>
        void Init([MarshalAs(UnmanagedType.U4)]int ulMaxTokenSize,
                   [MarshalAs(UnmanagedType.Bool)] out Boolean pfLicense);
        /// <summary>Generates the word forms.</summary>
        /// <param name="pwcInBuf">Pwc in buffer.</param>
        /// <param name="cwc">Character.</param>
        /// <param name="pStemSink">The p stem sink.</param>
        void GenerateWordForms([MarshalAs(UnmanagedType.LPWStr)] string pwcInBuf,
                                      [MarshalAs(UnmanagedType.U4)]int cwc,
                                      [MarshalAs(UnmanagedType.Interface)] IWordFormSink pStemSink);

        /// <summary>Gets the license to use.</summary>
        /// <param name="license">The license.</param>
        void GetLicenseToUse(ref IntPtr license);
    }
}
