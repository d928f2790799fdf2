/*
 * Converts a flow document XML stream into a fixed document, which is either written to an output
 * stream or returned as an in-memory Document. The whole-document methods wrap the input in an
 * XmlObjectIterator, cast its root object to the layout engine Document, and hand the iterator to
 * one of that Document's Process overloads. Fragment conversion works differently: it walks the
 * root's children itself against a FixedDocumentBuilder. When debug logging is on and the input
 * can seek, several methods log the full input XML and then restore the stream position. The
 * nested static classes build ready-made option sets and font metric overrides once, in static
 * constructors.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine;
using RallaRen.PreviewGen.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace RallaRen
{
	public class FlowDocumentProcessor
	{
		/// <summary>
		/// Holds an explicitly assigned scope; it stays null until a non-null value is set.
		/// </summary>
		private SettingsScope m_ss;

		/// <summary>
		/// When no scope was assigned, each read returns a fresh shallow clone of the global
		/// settings. The setter ignores null, so once a scope is assigned it cannot be cleared back
		/// to the global fallback.
		/// </summary>
		public SettingsScope SettingsScope
		{
			get
			{
				return this.m_ss ?? SettingsScope.Manager.GlobalSettings.ShallowClone();
			}
			set
			{
				if (value != null)
				{
					this.m_ss = value;
				}
			}
		}

		/// <summary>
		/// Creates a throwaway processor with default settings and converts the fragment with page
		/// breaks suppressed.
		/// </summary>
		[Obsolete]
		public static void ConvertFragmentToFixedDocument(Stream inStm, Stream outStm, PageDefinition pageDefinition, FlowDocumentProcessingOptions processingOptions, out List<string> fontResources)
		{
			new FlowDocumentProcessor().ConvertFragment2FixedDocument(inStm, outStm, pageDefinition, processingOptions, out fontResources, true);
		}

		/// <summary>
		/// Creates a new processor and delegates to its stream-to-stream spreadsheet overload.
		/// </summary>
		[Obsolete]
		public static void ConvertToFixedDocument(Stream inStm, Stream outStm, FlowDocumentProcessingOptions processingOptions, List<SpreadSheetInfo> spreadSheetInfoList)
		{
			new FlowDocumentProcessor().Convert2FixedDocument(inStm, outStm, processingOptions, spreadSheetInfoList);
		}

		/// <summary>
		/// Rewinds the input only if it can seek; a non-seekable stream is read from its current
		/// position. Layout runs on the root Document, and the elapsed time is logged at debug
		/// level.
		/// </summary>
		public static RallaRen.DocumentConversion.InMemoryOutput.Document ConvertToFixedDocument(Stream inStm, FlowDocumentProcessingOptions processingOptions, List<SpreadSheetInfo> spreadSheetInfoList)
		{
			if (inStm.CanSeek)
			{
				inStm.Seek(0, SeekOrigin.Begin);
			}
			Logger.Debug("Create iterator for input flow document");
			// Reads the whole stream for the log, then puts the position back so the iterator
			// below starts where the stream was before.
			if (Logger.IsDebugEnabled && inStm.CanSeek)
			{
				long position = inStm.Position;
				inStm.Position = 0;
				string flowXml = (new StreamReader(inStm)).ReadToEnd();
				Logger.Debug(string.Format("Flow document XML: {0}", flowXml));
				inStm.Position = position;
			}
			DateTime now = DateTime.Now;
			XmlObjectIterator xmlObjectIterator = new XmlObjectIterator(inStm);
			Logger.Debug("Performing layout on Flow Document");
			// The root XML object must be a layout engine Document; any other root type makes this
			// cast throw InvalidCastException.
			RallaRen.DocumentConversion.InMemoryOutput.Document document = ((RallaRen.LayoutEngine.Document)xmlObjectIterator.GetCurrent(false)).Process(processingOptions, xmlObjectIterator, spreadSheetInfoList);
			Logger.Debug(string.Concat("fixed processing time : ", (DateTime.Now - now).ToString()));
			return document;
		}

		/// <summary>
		/// Writes the result to outStm. Unlike the in-memory overloads, it does not rewind the
		/// input and does not log timing.
		/// </summary>
		public void Convert2FixedDocument(Stream inStm, Stream outStm, FlowDocumentProcessingOptions processingOptions)
		{
			Logger.Debug("Create iterator for input flow document");
			if (Logger.IsDebugEnabled && inStm.CanSeek)
			{
				long position = inStm.Position;
				inStm.Position = 0;
				string flowXml = (new StreamReader(inStm)).ReadToEnd();
				Logger.Debug(string.Format("Flow document XML: {0}", flowXml));
				inStm.Position = position;
			}
			XmlObjectIterator xmlObjectIterator = new XmlObjectIterator(inStm);
			Logger.Debug("Performing layout on Flow Document");
			((RallaRen.LayoutEngine.Document)xmlObjectIterator.GetCurrent(false)).Process(outStm, processingOptions, xmlObjectIterator);
		}

		public RallaRen.DocumentConversion.InMemoryOutput.Document Convert2FixedDocument(Stream inStm, FlowDocumentProcessingOptions processingOptions)
		{
			// The seek runs before any CanSeek check, so a non-seekable input throws
			// NotSupportedException here.
			inStm.Seek(0, SeekOrigin.Begin);
			Logger.Debug("Create iterator for input flow document");
			if (Logger.IsDebugEnabled && inStm.CanSeek)
			{
				long position = inStm.Position;
				inStm.Position = 0;
				string flowXml = (new StreamReader(inStm)).ReadToEnd();
				Logger.Debug(string.Format("Flow document XML: {0}", flowXml));
				inStm.Position = position;
			}
			DateTime now = DateTime.Now;
			XmlObjectIterator xmlObjectIterator = new XmlObjectIterator(inStm);
			Logger.Debug("Performing layout on Flow Document");
			RallaRen.DocumentConversion.InMemoryOutput.Document document = ((RallaRen.LayoutEngine.Document)xmlObjectIterator.GetCurrent(false)).Process(processingOptions, xmlObjectIterator);
			Logger.Debug(string.Concat("fixed processing time : ", (DateTime.Now - now).ToString()));
			return document;
		}

		/// <summary>
		/// Wraps content in a document element, converts it, and returns the inner markup of each
		/// page element as a separate string. Content is written raw and not escaped, so it must
		/// itself be well-formed markup.
		/// </summary>
		public List<string> ConvertFragment2FixedDocument(string content, PageDefinition pageDefinition, FlowDocumentProcessingOptions processingOptions, out List<string> fontResources, bool suppressPageBreaks = true)
		{
			List<string> pages = new List<string>();
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream, new XmlWriterSettings()
				{
					ConformanceLevel = ConformanceLevel.Fragment
				}))
				{
					xmlWriter.WriteStartElement("document");
					xmlWriter.WriteRaw(content);
					xmlWriter.WriteEndElement();
				}
				// Rewinds so the stream overload reads the wrapper from its first byte.
				memoryStream.Seek(0, SeekOrigin.Begin);
				using (MemoryStream fixedDocumentStream = new MemoryStream())
				{
					this.ConvertFragment2FixedDocument(memoryStream, fixedDocumentStream, pageDefinition, processingOptions, out fontResources, suppressPageBreaks);
					fixedDocumentStream.Seek(0, SeekOrigin.Begin);
					using (XmlReader xmlReader = XmlReader.Create(fixedDocumentStream, new XmlReaderSettings()
					{
						ConformanceLevel = ConformanceLevel.Fragment
					}))
					{
						// ReadInnerXml already moves past the page element, so Read is called only
						// for other nodes; otherwise pages would be skipped.
						while (!xmlReader.EOF)
						{
							if (xmlReader.NodeType != XmlNodeType.Element || !(xmlReader.LocalName == "page"))
							{
								xmlReader.Read();
							}
							else
							{
								// Removes the fixed document default namespace declaration from
								// the page markup, so each page comes back as an unqualified
								// fragment; only that exact attribute text is removed.
								pages.Add(xmlReader.ReadInnerXml().Replace(" xmlns=\"http://schemas.rallaren.com/Longitude/Unstructured/FixedDocument/v1.0\"", ""));
							}
						}
					}
				}
			}
			return pages;
		}

		/// <summary>
		/// Lays out the root's children directly against a builder set up for fragment output with
		/// no XML declaration, then reports the font keys the builder used.
		/// </summary>
		public void ConvertFragment2FixedDocument(Stream inStm, Stream outStm, PageDefinition pageDefinition, FlowDocumentProcessingOptions processingOptions, out List<string> fontResources, bool suppressPageBreaks = true)
		{
			Logger.Debug("Create iterator for input flow document");
			XmlObjectIterator xmlObjectIterator = new XmlObjectIterator(inStm);
			// The root object is kept so that each child can be given it as its Parent below.
			XmlObject current = xmlObjectIterator.GetCurrent(false);
			Logger.Debug("Performing layout on Flow Document fragment");
			if (Logger.IsDebugEnabled && inStm.CanSeek)
			{
				long position = inStm.Position;
				inStm.Position = 0;
				string flowXml = (new StreamReader(inStm)).ReadToEnd();
				Logger.Debug(string.Format("Flow document XML: {0}", flowXml));
				inStm.Position = position;
			}
			// Fragment conformance lets the builder write several top-level elements without a
			// single enclosing root.
			XmlWriterSettings xmlWriterSetting = new XmlWriterSettings()
			{
				OmitXmlDeclaration = true,
				ConformanceLevel = ConformanceLevel.Fragment
			};
			ListNumberingAlgorithm listNumberingAlgorithm = new ListNumberingAlgorithm();
			using (FixedDocumentBuilder fixedDocumentBuilder = new FixedDocumentBuilder(outStm, pageDefinition, suppressPageBreaks, processingOptions, xmlWriterSetting, false, listNumberingAlgorithm, OutputType.Stream, this.SettingsScope)
			{
				Resources = new RallaRen.LayoutEngine.Resources()
			})
			{
				// When the options equal the predefined Fixed set, tab stops are switched off
				// before any content is laid out.
				if (processingOptions.Equals(PredefinedProcessingOptions.Fixed))
				{
					fixedDocumentBuilder.DisableTabStops();
				}
				// The root itself is processed only when page breaks are kept; with suppression
				// on, only its children are laid out.
				if (!suppressPageBreaks)
				{
					current.Process(xmlObjectIterator, fixedDocumentBuilder);
				}
				// Each child gets the root as its Parent before processing. If there are no
				// children, nothing is laid out, but Finish and GetFontKeys still run.
				if (xmlObjectIterator.MoveToFirstChild())
				{
					XmlObject xmlObject = xmlObjectIterator.GetCurrent(false);
					xmlObject.Parent = current;
					xmlObject.Process(xmlObjectIterator, fixedDocumentBuilder);
					while (xmlObjectIterator.MoveToNextElement())
					{
						XmlObject child = xmlObjectIterator.GetCurrent(false);
						child.Parent = current;
						child.Process(xmlObjectIterator, fixedDocumentBuilder);
					}
				}
				// Finish must come before GetFontKeys, and both must run before the using block
				// disposes the builder.
				fixedDocumentBuilder.Finish();
				fontResources = fixedDocumentBuilder.GetFontKeys();
			}
		}

		/// <summary>
		/// Passes the spreadsheet info through to layout. Unlike the other overloads, it neither
		/// rewinds the input nor dumps the XML.
		/// </summary>
		public void Convert2FixedDocument(Stream inStm, Stream outStm, FlowDocumentProcessingOptions processingOptions, List<SpreadSheetInfo> spreadSheetInfoList)
		{
			Logger.Debug("Create iterator for input flow document");
			XmlObjectIterator xmlObjectIterator = new XmlObjectIterator(inStm);
			Logger.Debug("Performing layout on Flow Document");
			((RallaRen.LayoutEngine.Document)xmlObjectIterator.GetCurrent(false)).Process(outStm, processingOptions, xmlObjectIterator, spreadSheetInfoList);
		}

		/// <summary>
		/// Does the same work as the static ConvertToFixedDocument, except that it does not log the
		/// input XML.
		/// </summary>
		public RallaRen.DocumentConversion.InMemoryOutput.Document Convert2FixedDocument(Stream inStm, FlowDocumentProcessingOptions processingOptions, List<SpreadSheetInfo> spreadSheetInfoList)
		{
			if (inStm.CanSeek)
			{
				inStm.Seek(0, SeekOrigin.Begin);
			}
			Logger.Debug("Create iterator for input flow document");
			DateTime now = DateTime.Now;
			XmlObjectIterator xmlObjectIterator = new XmlObjectIterator(inStm);
			Logger.Debug("Performing layout on Flow Document");
			RallaRen.DocumentConversion.InMemoryOutput.Document document = ((RallaRen.LayoutEngine.Document)xmlObjectIterator.GetCurrent(false)).Process(processingOptions, xmlObjectIterator, spreadSheetInfoList);
			Logger.Debug(string.Concat("Fixed processing time : ", (DateTime.Now - now).ToString()));
			return document;
		}

		/// <summary>
		/// The option sets differ only in positional flags. Fixed and FixedCenter differ only in
		/// the sixth argument, and Html and HtmlSnippet only in the seventh. Only the fixed pair
		/// pass PowerPointMetrics, and only SpreadSheet sets the first and last flags.
		/// </summary>
		public static class PredefinedProcessingOptions
		{
			public static readonly FlowDocumentProcessingOptions Fixed;

			public static readonly FlowDocumentProcessingOptions FixedCenter;

			public static readonly FlowDocumentProcessingOptions WordProcessing;

			public static readonly FlowDocumentProcessingOptions SpreadSheet;

			public static readonly FlowDocumentProcessingOptions Html;

			public static readonly FlowDocumentProcessingOptions HtmlSnippet;

			/// <summary>
			/// Runs once, before the first use of any field. Reading PowerPointMetrics here first
			/// triggers PredefinedTextMetrics' own static constructor.
			/// </summary>
			static PredefinedProcessingOptions()
			{
				PredefinedProcessingOptions.Fixed = new FlowDocumentProcessingOptions(false, false, false, false, RallaRen.FlowDocumentProcessor.PredefinedTextMetrics.PowerPointMetrics, false, false, false);
				PredefinedProcessingOptions.FixedCenter = new FlowDocumentProcessingOptions(false, false, false, false, RallaRen.FlowDocumentProcessor.PredefinedTextMetrics.PowerPointMetrics, true, false, false);
				PredefinedProcessingOptions.WordProcessing = new FlowDocumentProcessingOptions(false, true, false, false, null, false, false, false);
				PredefinedProcessingOptions.SpreadSheet = new FlowDocumentProcessingOptions(true, true, false, false, null, false, false, true);
				PredefinedProcessingOptions.Html = new FlowDocumentProcessingOptions(false, true, true, true, null, false, false, false);
				PredefinedProcessingOptions.HtmlSnippet = new FlowDocumentProcessingOptions(false, true, true, true, null, false, true, false);
			}
		}

		public static class PredefinedTextMetrics
		{
			/// <summary>
			/// A public static field that is not readonly, so callers can reassign it or add
			/// entries to its shared Overrides.
			/// </summary>
			public static TextMetrics PowerPointMetrics;

			static PredefinedTextMetrics()
			{
				PredefinedTextMetrics.PowerPointMetrics = new TextMetrics();
				// Overrides are keyed by font family name. Add throws on a duplicate key, so each
				// family can be listed only once.
				PredefinedTextMetrics.PowerPointMetrics.Overrides.Add("Arial", new Metrics(1854f, 500f, 100f, 2048f));
				PredefinedTextMetrics.PowerPointMetrics.Overrides.Add("Arial Black", new Metrics(1800f, 644f, 128));
				PredefinedTextMetrics.PowerPointMetrics.Overrides.Add("Comic Sans MS", new Metrics(1860f, 597f, 128));
				PredefinedTextMetrics.PowerPointMetrics.Overrides.Add("Courier New", new Metrics(1850f, 615f));
				PredefinedTextMetrics.PowerPointMetrics.Overrides.Add("Trebuchet MS", new Metrics(2000f, 460f));
				PredefinedTextMetrics.PowerPointMetrics.Overrides.Add("Verdana", new Metrics(2000f, 445f));
			}
		}
	}
}
