/*
 * Converts a presentation read from a stream into XML written to an output stream. The input is
 * opened directly first; if that throws, an OOXmlCleaner that has RemovePrinterSettings registered
 * for four exception types is asked for a cleaned stream, and the open is retried on it.
 * Conversion then runs under a shared lock, where a PresentationConverter built from the
 * presentation part and given the table styles part converts and writes the result.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Collections.Generic;

using RallaRen.DocumentConversion;
using DocumentFormat.OpenXml.Packaging;
using System.IO.Packaging;

namespace RallaRen
{
	internal static class PptXConverterImpl
	{	
		// Factor for Converting EMU to Pixels
		internal static readonly float EMU_TO_PX = 9525f;		
		/// <summary>
		/// DrawingML angles are stored in 60000ths of a degree, so a stored 5400000 divided by this
		/// gives 90 degrees.
		/// </summary>
		internal static readonly float OOST_ANGLE_TO_DEGREES = 60000f;
		

		internal static void Convert(Stream inStm, Stream outStm, RequestParameters rp)
		{
			XmlWriter xmlWriter = XmlWriter.Create(outStm);
			PresentationDocument presentationDoc;

			// Stays null unless the first open fails, which later selects the stream handed to the
			// converter.
			Stream dupInputStream = null;

			try
			{
				presentationDoc = PresentationDocument.Open(inStm, false);
            }
            catch (System.Exception outerEx)
			{
                OOXmlCleaner cleaner = new OOXmlCleaner();
                cleaner.AppendCleaningDelegate(new List<System.Type>() {
                                                                    typeof(System.UriFormatException),
                                                                    typeof(DocumentFormat.OpenXml.Packaging.OpenXmlPackageException),
                                                                    typeof(System.IO.FileFormatException),
                                                                    typeof(System.IO.IOException),
                                                                },
                                                                RemovePrinterSettings);

                dupInputStream = cleaner.CleanInputStream(outerEx, inStm);
                // If this second open also throws, the exception leaves Convert without being
                // caught.
                presentationDoc = PresentationDocument.Open(dupInputStream, false); //Try opening again
			}

			// The whole conversion and write run under one lock, so it never overlaps other code
			// that takes the same lock.
			lock (GlobalConstants.OpenXmlLock)
			{
                // Use cleaned input if there is one
                Stream inputStream = dupInputStream ?? inStm;
                // The converter gets the stream the document was opened from, which is the cleaned
                // one when the cleaner ran.
                PresentationConverter prCvtr = new PresentationConverter(presentationDoc.PresentationPart.Presentation, inputStream, rp.InputFileName, rp.SettingsScope.SmartArtFallback);
                prCvtr.TableStylePart = presentationDoc.PresentationPart.TableStylesPart;
                prCvtr.Convert();
                prCvtr.Write(xmlWriter);
            }

        }

        /// <summary>
        /// Remove the printer settings part and its relationship from the presentation package.
        /// </summary>
        /// <param name="__inStm_Corrected">The Stream from where to remove the printer settings.</param>
        /// <returns>The same stream, cleaned.</returns>
        private static Stream RemovePrinterSettings(Stream __inStm_Corrected)
        {
            // ReadWrite access means the given stream must allow writing, because removals are
            // saved back into it.
            using (Package package = Package.Open(__inStm_Corrected, FileMode.Open, FileAccess.ReadWrite))
            {
                Uri printerSettingUri = new Uri("/ppt/printerSettings/printerSettings1.bin", UriKind.Relative);
                if (package.PartExists(printerSettingUri))
                {
                    Uri notesUri = new Uri("/ppt/presentation.xml", UriKind.RelativeOrAbsolute);
                    PackagePart notesPart = package.GetPart(notesUri);
                    // The relationship type is matched ignoring case, and the part is deleted even
                    // when no such relationship exists.
                    PackageRelationship pacakageRelationship = notesPart.GetRelationships().Where(a => a.RelationshipType.Equals("http://schemas.openxmlformats.org/officeDocument/2006/relationships/printerSettings", StringComparison.InvariantCultureIgnoreCase)).SingleOrDefault();
                    if (pacakageRelationship != null)
                    {
                        notesPart.DeleteRelationship(pacakageRelationship.Id);
                    }
                    package.DeletePart(printerSettingUri);
                }
                package.Close();
            }

            // The same stream instance is returned, now holding the package as saved by Close.
            return __inStm_Corrected;
        }

	}
}
