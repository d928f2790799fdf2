/*
 * Recovers an Office Open XML package that failed to load by running a chain of stream-repair
 * delegates over it. A caller passes the exception it got while loading and the original stream to
 * CleanInputStream. Encrypted compound-file input is rejected first. The exception type is then
 * checked against the set gathered from every registered delegate, and on a match every delegate
 * runs in registration order, each receiving the previous one's output. The two built-in delegates
 * each copy the package into memory, repair it through SharpZipLib and hand back a fresh
 * MemoryStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using ICSharpCode.SharpZipLib.Zip;

namespace RallaRen.DocumentConversion
{
    public class OOXmlCleaner
    {
        /// <summary>
        /// Delegates run in the order they were appended, and each one takes the stream produced by
        /// the one before it.
        /// </summary>
        private readonly List<Func<Stream, Stream>> _cleaningDelegates = new List<Func<Stream, Stream>>();
        /// <summary>
        /// Union of the exception types of all appended delegates. A loading exception that is, or
        /// derives from, any of them triggers the whole delegate chain, not only the delegate
        /// registered with that type.
        /// </summary>
        private readonly HashSet<Type> _handledExceptions = new HashSet<Type>();
        
        public OOXmlCleaner()
        {
            // register known cleaning delegates: invalid Zip file entries
            AppendCleaningDelegate(new List<Type> { typeof(FileFormatException) }, CleanInvalidZipFileEntries);
            
            // register known cleaning delegates: invalid URIs of the input file
            AppendCleaningDelegate(new List<Type> { typeof(UriFormatException) }, CleanInvalidUris);
        }

        public HashSet<Type> HandledExceptions
        {
            get { return _handledExceptions; }
        }

        public IReadOnlyCollection<Func<Stream, Stream>> CleaningDelegates
        {
            get { return _cleaningDelegates; }
        }

        /// <summary>
        /// Adds each type to the shared set, where duplicates collapse, and appends the delegate to
        /// the end of the chain. The types and the delegate are not linked to each other
        /// afterwards.
        /// </summary>
        public void AppendCleaningDelegate(List<Type> loadingExceptions, Func<Stream, Stream> cleaningDelegate)
        {
            foreach (var exceptionType in loadingExceptions)
            {
                _handledExceptions.Add(exceptionType);
            }
            _cleaningDelegates.Add(cleaningDelegate);
        }

        public Stream CleanInputStream(Exception loadingException, Stream inputStream)
        {
            // This check comes before the exception-type check, so an encrypted package is refused
            // even when its exception would otherwise be handled. The input must be seekable
            // because IsEncrypted seeks on it.
            if (IsEncrypted(inputStream))
            {
                throw new UnsupportedFormatException("Input stream is an encrypted Open XML document", loadingException);
            }

            var loadingExceptionType = loadingException.GetType();
            // IsAssignableFrom makes the match cover subclasses of a registered type as well.
            var cleaningRequired =
                _handledExceptions.Any(
                    x => x.IsAssignableFrom(loadingExceptionType));
            if (!cleaningRequired)
            {
                Logger.Debug(string.Format("Cannot recover from exception type '{0}'. Throwing an error.", loadingExceptionType.FullName));
                throw new UnsupportedFormatException("Input stream cannot be parsed as an Open XML document",
                                                     loadingException);
            }

            Logger.Debug(string.Format("Executing cleaning delegates for '{0}' exception.", loadingException.GetType().FullName));
                
            // execute all registered cleaning delegates and return cleaned stream
            Stream prevStream = inputStream;
            // cleanedStream starts as the input, so if every delegate throws, the original stream
            // is returned.
            Stream cleanedStream = inputStream;

            foreach (var cd in _cleaningDelegates)
            {
                try
                {
                    cleanedStream = cd(prevStream);
                }
                catch (Exception e)
                {
                    // A failing delegate is skipped. cleanedStream keeps the previous result, so
                    // the next delegate receives the same stream.
                    Logger.Warn(string.Format("Exception while executing cleaning delegate; continue executing other cleaning delegates. Exception: {0}", e));
                }
                finally
                {
                    if (prevStream != inputStream) // prevStream holds an intermediate cleaned copy, not the original stream
                    {
                        if (prevStream != cleanedStream) // the delegate returned a new stream, so the intermediate copy is no longer needed
                        {
                            prevStream.Close();
                        }
                    }
                    // For example, with two delegates the first gets the input and returns A, and
                    // the input is never closed here. The second gets A and returns B, and A is
                    // then closed. If the second throws instead, A stays open and is returned.
                    prevStream = cleanedStream;
                }
            }

            return cleanedStream;
        }

        /// <summary>
        /// Returns true when the stream starts with the two-byte prefix tested below and, read as a
        /// compound file, has a stream path containing 'TransformInfo' followed by a backslash. It
        /// leaves the position at 0.
        /// </summary>
        private static bool IsEncrypted(Stream inStm)
        {
            inStm.Seek(0, SeekOrigin.Begin);
            var header = new byte[2];
            inStm.Read(header, 0, 2);
            inStm.Seek(0, SeekOrigin.Begin);

            // BitConverter.ToString renders the bytes as hyphen-separated hex, so only the first
            // two header bytes are compared. Any other prefix returns false without further
            // reading.
            if (BitConverter.ToString(header).Equals("D0-CF"))
            {
                var cfReader = new CompoundFileReader(inStm);

                var entryList = cfReader.GetAllStreamPaths();
                // The verbatim string holds one literal backslash, which the regex escapes. The
                // pattern therefore matches 'TransformInfo' followed by a backslash anywhere in
                // the path.
                var regex = new Regex("TransformInfo" + @"\\", RegexOptions.None);

                foreach (var entryName in entryList)
                {
                    if (regex.IsMatch(entryName))
                        return true;
                }

                Logger.Debug("The file is of different format.");
            }
            return false;
        }
        
        /// <summary>
        /// Copies the whole input into memory, rewrites the relationship parts of that copy and
        /// returns a new MemoryStream over the resulting bytes. ToArray is taken before the using
        /// blocks dispose the working stream and zip. The input stream is left open.
        /// </summary>
        private static Stream CleanInvalidUris(Stream inputStream)
        {
            inputStream.Seek(0, SeekOrigin.Begin);
            using (var newStm = new MemoryStream())
            {
                // copy input stream to new memory stream first; otherwise no Zip Libs call do anything on it
                OOXmlUtil.WriteTo(inputStream, newStm);

                newStm.Seek(0, SeekOrigin.Begin);
                using (var zf = new ZipFile(newStm))
                {
                    CleanInvalidUrisFromInputFile(inputStream, zf);

                    newStm.Seek(0, SeekOrigin.Begin);
                    return new MemoryStream(newStm.ToArray());
                }
            }
        }

        /// <summary>
        /// Walks the entries of the original stream to find names ending in 'xml.rels', but reads
        /// and rewrites each one inside newFile. Every matching part is saved to a temporary file
        /// and swapped into the archive in its own update. The temporary directory is removed after
        /// the walk.
        /// </summary>
        private static void CleanInvalidUrisFromInputFile(Stream inStm, ZipFile newFile)
        {
            inStm.Seek(0, SeekOrigin.Begin);
            var zis = new ZipInputStream(inStm);

            ZipEntry entry;
            var tmpDir = OOXmlUtil.GetTemporaryDirectory();
            while ((entry = zis.GetNextEntry()) != null)
            {
                if (entry.Name.EndsWith("xml.rels"))
                {
                    var originalEntryName = entry.Name;
                    // Only the file name is kept, so parts with the same name in different folders
                    // reuse one temp path. Each is committed to the archive before the next is
                    // written.
                    var tmpFilePath = Path.Combine(tmpDir, Path.GetFileName(originalEntryName));

                    using (var xmlReader = XmlReader.Create(newFile.GetInputStream(entry)))
                    {
                        var xdoc = XDocument.Load(xmlReader);
                        
                        // Only Relationship elements whose TargetMode is External are considered;
                        // internal part references are left as they are.
                        var relationshipElements = xdoc.Root.Descendants().Where(x => IsExternalRelationship(x));

                        foreach (var child in relationshipElements)
                        {
                            // for each hyperlink
                            //1. sanitize URI in hyperlink.
                            try
                            {
                                // The Uri constructor throws UriFormatException for a string it
                                // cannot parse as an absolute URI, relative targets included. Any
                                // such Target is replaced by '#'.
                                new Uri(child.Attribute("Target").Value);
                            }
                            catch (UriFormatException)
                            {
                                child.Attribute("Target").Value = "#";
                            }
                        }

                        // Create '{tmpDir}' temp directory in not exist. 
                        if (!Directory.Exists(tmpDir))
                        {
                            Directory.CreateDirectory(tmpDir);
                        }

                        // temporary save the corrected _rel file to the content.
                        xdoc.Save(tmpFilePath);
                    }

                    // Replace file with name <entryName> with the file from temp                     
                    newFile.BeginUpdate();
                    newFile.Delete(originalEntryName);
                    // The transform strips tmpDir from the file path, and the explicit entry name
                    // passed to Add restores the part's original location in the package.
                    newFile.NameTransform = new ZipNameTransform(tmpDir);
                    newFile.Add(tmpFilePath, originalEntryName);
                    newFile.CommitUpdate();
                }
            }

            if (Directory.Exists(tmpDir))
            {
                Directory.Delete(tmpDir, true);
            }
        }

        private static bool IsExternalRelationship(XElement x)
        {
            return x.Name != null && x.Name.LocalName == "Relationship" && x.Attribute("TargetMode") != null &&
                                  x.Attribute("TargetMode").Value == "External";
        }

        /// <summary>
        /// Tests every entry with FindAllErrors, so the scan continues past the first fault. It
        /// collects the entries reported invalid and deletes them together in one update. An
        /// archive with no bad entries comes back as an unchanged copy of its bytes.
        /// </summary>
        private Stream CleanInvalidZipFileEntries(Stream inputStream)
        {
            inputStream.Seek(0, SeekOrigin.Begin);
            using (var newStm = new MemoryStream())
            {
                // copy input stream to new memory stream first; otherwise no Zip Libs call do anything on it
                OOXmlUtil.WriteTo(inputStream, newStm);

                newStm.Seek(0, SeekOrigin.Begin);
                using (var zf = new ZipFile(newStm))
                {
                    var entriesToDelete = new List<ZipEntry>();

                    zf.TestArchive(false, TestStrategy.FindAllErrors,
                        (testStatus, message) =>
                        {
                            // Only calls that carry a message and report the current entry as
                            // invalid add that entry for deletion.
                            if (message != null && !testStatus.EntryValid)
                            {
                                entriesToDelete.Add(testStatus.Entry);
                            }
                        });

                    if (entriesToDelete.Any())
                    {
                        zf.BeginUpdate();
                        foreach (var zipEntry in entriesToDelete)
                        {
                            zf.Delete(zipEntry);
                        }
                        zf.CommitUpdate();
                    }

                    newStm.Seek(0, SeekOrigin.Begin);
                    return new MemoryStream(newStm.ToArray());
                }
            }
        }
    }
}
