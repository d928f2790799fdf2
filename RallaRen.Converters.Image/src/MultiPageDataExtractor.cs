/*
 * Splits a multi-frame image, already decoded by the caller, into one preview entry per frame.
 * Each frame is re-encoded on its own with an encoder for the decoder's container format. The
 * saved bytes then go through SingleFrameDataExtractor, which handles format conversion and OCR.
 * Entries come out in frame order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using RallaRen.DocumentConversion;

namespace RallaRen 
{
    class MultiPageDataExtractor : IImageDataExtractor
    {
        public MultiPageDataExtractor(BitmapDecoder _decoder)
        {
            m_decoder = _decoder;
        }

        /*
        * Returns the preview data of every frame of the original multi-frame image.
        */
        public IEnumerable<ImagePreviewData> ExtractImageData(RequestParameters _rp, SourceDocumentProfile profile)
        {
            var preview = new List<ImagePreviewData>();

            foreach(var frame in m_decoder.Frames)
            {
                // A fresh encoder for each frame, so each saved stream holds exactly that one
                // frame.
                var encoder = BitmapEncoder.Create(m_decoder.CodecInfo.ContainerFormat);

                if (encoder is TiffBitmapEncoder)
                    ((TiffBitmapEncoder)encoder).Compression = TiffCompressOption.Default;

                // indicate already cached to prevent an exception when saving the image
                SetPrivatePropertyValue(frame, "_isThumbnailCached", true);
                
                encoder.Frames.Add(BitmapFrame.Create(frame));
                using (var stm = new MemoryStream())
                {
                    encoder.Save(stm);
                    stm.Flush();
                    // For a TIFF container this extractor re-saves the frame as PNG, since TIFF is
                    // not among the formats it keeps as given.
                    var imgConv = new SingleFrameDataExtractor(stm.ToArray());
                    var res = imgConv.ExtractImageData(_rp, profile);
                    preview.AddRange(res);
                }
            }

            return preview;
        }

        /// <summary>
        /// Writes a public or non-public instance field by reflection on the object's runtime type,
        /// and throws ArgumentOutOfRangeException when no such field exists.
        /// </summary>
        private static void SetPrivatePropertyValue(object obj, string propName, object value)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            Type t = obj.GetType();
            FieldInfo fi = t.GetField(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi == null)
                throw new ArgumentOutOfRangeException(
                    "propName", string.Format("Field {0} was not found in Type {1}", propName, obj.GetType().FullName));
            fi.SetValue(obj, value);
        }

        BitmapDecoder m_decoder;
    }
}
