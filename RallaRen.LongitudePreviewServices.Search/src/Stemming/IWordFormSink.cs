using System;
using System.Runtime.InteropServices;

namespace RallaRen.LongitudePreviewServices.Search.Stemming
{
    /// <summary>
    /// IWordFormSink interface.
    /// </summary>
    [ComImport]
    [Guid("fe77c330-7f42-11ce-be57-00aa0051fe20")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWordFormSink
    {
        /// <summary>Puts the alt word.</summary>
        /// <param name="pwcInBuf">Pwc in buffer.</param>
        /// <param name="cwc">Character.</param>
        void PutAltWord([MarshalAs(UnmanagedType.LPWStr)]String pwcInBuf, [MarshalAs(UnmanagedType.U4)]int cwc);

        /// <summary>Puts the word.</summary>
        /// <param name="pwcInBuf">Pwc in buffer.</param>
        /// <param name="cwc">Character.</param>
        void PutWord([MarshalAs(UnmanagedType.LPWStr)]String pwcInBuf, [MarshalAs(UnmanagedType.U4)]int cwc);
    }
}
