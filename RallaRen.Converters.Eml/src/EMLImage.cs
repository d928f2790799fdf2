using System;
using System.Text.RegularExpressions;
using System.IO;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    /// <summary>
    /// This class represents an image embedded in MIME format in an EML file.
    /// </summary>
    class EMLImage : BaseEMLObject
    {
        private String imageData;

        /// <summary>
        /// Construct an image from a specified portion of the text content of an EML file.
        /// </summary>
        /// <param name="parentDoc">The parent document for this image.</param>
        /// <param name="data">The content of the image.</param>
        public EMLImage(EMLDocument parentDoc, String data) :
            base(parentDoc, data)
        {
        }

        /// <summary>
        /// Parse the given image of the EML content.
        /// </summary>
        public override void Parse()
        {
            Regex contentTypeRegex = new Regex(@"Content-Type:.*");
            Match contentTypeMatch = contentTypeRegex.Match(m_data);

            Regex delimiterRegex = new Regex("\r\n\r\n", RegexOptions.Multiline);
            Match delimiterMatch = delimiterRegex.Match(m_data, contentTypeMatch.Length);

            // The header spans from the Content-Type line to the first blank line. If no blank
            // line is found, the match index is 0 and Substring throws unless Content-Type is at
            // the start.
            String headerText = m_data.Substring(contentTypeMatch.Index, delimiterMatch.Index - contentTypeMatch.Index);

            String imageID = EMLExtractor.GetAttribute(headerText, "Content-ID:");

            // The body is everything after that blank line, kept as Base64 text.
            imageData = m_data.Substring(delimiterMatch.Index + delimiterMatch.Length);

            // Add the string (Base64) representation of this image 
            // to the parent documents list of images.
            // This will be stored in the images dictionary via a key-value pair.
            if (imageID.Length != 0)
            {
                // Only the first picture seen for a Content-ID is recorded. A later picture with
                // the same ID is dropped, so its conversion step finds no matching stored value
                // and skips it.
                if (!m_parentDoc.Images.ContainsKey(imageID))
                    m_parentDoc.Images.Add(imageID, imageData);            
            }
        }

        /// <summary>
        /// This function takes the original image (as contained in the EML document)
        /// and converts it to an EML InMemoryDocument - encapsulating the image data.
        /// </summary>
        /// <param name="rp">RequestParameters for use within a conversion.</param>
        public override void ConvertToInMemoryDocument(RequestParameters rp)
        {
            // If this image is not an embedded image, then skip.
            if (!m_parentDoc.Images.ContainsValue(this.imageData))
            {
                // The lookup is by data, not by ID, so a picture with no Content-ID is never
                // converted.
                return;
            }

            // Set up an input stream holding the decoded image data.
            Stream inputStream = new MemoryStream(Convert.FromBase64String(imageData));

            // Determine the converter for this image.
            Type converterType = ConverterManager.Instance.ConverterInfoProvider.InputFormatToConverterType(InputFormat.PNG);
            // The PNG converter is chosen for every picture, whatever the Content-Type header
            // says.
            Converter converter = ConverterManager.Instance.GetConverter(converterType);

            // Convert.
            this.m_inMemoryDocument = converter.ConvertToFixedDocument(inputStream, rp, null);
        }

    }
}
