/*
 * Parses an Outlook .msg compound file into a MessageDoc, decoding compressed RTF bodies along the
 * way. The constructor reads the root properties stream, whose header gives the recipient and
 * attachment counts, then each recipient storage, then the embedded-message and attachment
 * properties streams at its nesting depth. Finally it builds one MsgReader per embedded message
 * one level deeper and links each result to the AttachObj of the same folder. ReadProperties walks
 * 16-byte property entries, keeping fixed-length values inline and passing variable-length ones to
 * ReadPropValueStream, which reads the named substream into m_msg. Depth is the count of
 * embedded-message storage names in a path.
 */
using RallaRen.DocumentConversion;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RallaRen
{
    /// <summary>
    /// Reads .msg files and extracts the message properties, recipients and attachments.
    /// </summary>
    internal class MsgReader
    {
        /// <summary>
        /// Filled by the constructor; a nested reader's m_msg becomes the Message of the matching
        /// AttachObj in its parent.
        /// </summary>
        public MessageDoc m_msg;
        /// <summary>
        /// Opened over the whole input at every nesting level, so each reader filters stream paths
        /// by depth and attachment folder itself.
        /// </summary>
        CompoundFileReader m_reader;
        /// <summary>
        /// Starts false and becomes true once a StoreSupportMask entry with STORE_UNICODE_OK is
        /// seen. String values read earlier by the same reader are decoded as non-Unicode, and each
        /// nested reader starts again at false.
        /// </summary>
        bool m_isUnicode;

        /// <summary>
        /// Substream prefix plus the PidTagAttachDataBinary ID 3701 and type 000D; the reader
        /// treats a storage with this name as an embedded message.
        /// </summary>
        const string _embeddedMessageSubstorageName = "__substg1.0_3701000D";
        /// <summary>
        /// Same name with a trailing backslash; counting it in a path gives the nesting depth, so a
        /// path through two embedded messages contains it twice.
        /// </summary>
        const string dirConst = "__substg1.0_3701000D\\";


        /// <summary>
        /// stackLevel is the nesting depth (0 for the top-level message). When stackLevel &gt; 0,
        /// attachFolder is the attachment storage name holding the embedded message. profile may be
        /// null.
        /// </summary>
        public MsgReader(Stream inStm, int stackLevel, string attachFolder, SourceDocumentProfile profile)
        {
            // Nested readers are created on the same stream, so each one rewinds it before opening
            // the compound file.
            inStm.Seek(0, SeekOrigin.Begin);

            # region Parse MSG file

            try
            {
                // Each TopLevel or EmbeddedMsg header that ReadProperties reads overwrites these
                // counters through ref.
                UInt64 nextRecId = 0;
                UInt64 nextAttachId = 0;
                UInt64 recCount = 0;
                UInt64 attachCount = 0;

                string strRoot = string.Empty;
                m_reader = new CompoundFileReader(inStm);
                m_msg = new MessageDoc();

                if (stackLevel > 0)
                {
                    // Takes the first stream at this depth inside attachFolder; its parent storage
                    // path becomes the root under which variable-length substreams are looked up.
                    strRoot = m_reader.GetAllStreamPaths().Find(p => RightFile(p, stackLevel, attachFolder));
                    // Cut the Storage name from the path
                    strRoot = strRoot.Substring(0, strRoot.LastIndexOf("\\"));
                }

                // The root-level properties stream is read as TopLevel at every depth, while the
                // substreams of its entries are resolved under strRoot.
                string strName = "\\" + MsgConstants.Properties.Name;

                InternalFileStream propertyStm = m_reader.RetrieveInternalFileStream(strName);
                ReadProperties(strRoot, propertyStm, MsgConstants.Properties.PropertyStorage.TopLevel, ref nextRecId, ref nextAttachId,
                    ref recCount, ref attachCount, null);

                if(profile !=null)
                {
                    // Set from this header's attachment count; nested readers receive the same
                    // profile and set it again with their own count.
                    profile.HasAttachments = attachCount != 0;
                }

                string baseRoot = strRoot.Clone().ToString();

                for (int i = 0; i < (int)recCount; i++)
                {
                    // Recipient storages are indexed in hex padded to eight digits: i = 10 gives
                    // 'A', which is padded to '0000000A'.
                    string strIndex = Convert.ToString(i, 16).ToUpper();
                    if (strIndex.Length < 8)
                    {
                        // Prepends zeros one at a time until the index is exactly eight
                        // characters.
                        for (; strIndex.Length != 8; strIndex = "0" + strIndex) ;
                    }

                    strRoot = baseRoot.Clone().ToString() + "\\" + MsgConstants.Recipient + "#" + strIndex.ToString();
                    // configure the __properties_version1.0 string
                    string strRecipientKey = strRoot + "\\__properties_version1.0";

                    // A recipient whose storage or stream cannot be read is reported and skipped,
                    // so the remaining recipients are still processed.
                    try
                    {
                        propertyStm = m_reader.RetrieveInternalFileStream(strRecipientKey);
                        ReadProperties(strRoot, propertyStm, MsgConstants.Properties.PropertyStorage.Recipient,
                            ref nextRecId, ref nextAttachId, ref recCount, ref attachCount, null);
                    }
                    catch(Exception e)
                    {
                        ErrorHandler.ReportError(e);
                    }
                }

                // Every stream at this depth that belongs to attachFolder, or every stream at
                // depth 0 when stackLevel is 0; paths are processed in this list's order.
                List<string> allPaths = m_reader.GetAllStreamPaths().FindAll(p => RightFile(p, stackLevel, attachFolder));

                // After the recipient loop, strRoot is the last recipient's storage path, or still
                // the base root when there are no recipients; the attachment branch strips the
                // recipient segment again.
                baseRoot = strRoot.Clone().ToString();

                foreach (string str in allPaths)
                {
                    // Only the last two segments matter: the parent storage name and the stream
                    // name.
                    string[] splitStr = str.Split('\\'.ToString().ToCharArray());
                    if (splitStr.Length >= 2)
                    {
                        // Matches a properties stream directly inside an embedded-message storage.
                        // RightFile drops such paths at depth 0, so this branch runs only in
                        // nested readers.
                        if (splitStr[splitStr.Length - 2] == _embeddedMessageSubstorageName
                            && splitStr[splitStr.Length - 1] == MsgConstants.Properties.Name)
                        {
                            //read the properties of current Embedded Message
                            propertyStm = m_reader.RetrieveInternalFileStream(str);
                            ReadProperties(strRoot, propertyStm, MsgConstants.Properties.PropertyStorage.EmbeddedMsg,
                                ref nextRecId, ref nextAttachId, ref recCount, ref attachCount, null);
                        }

                        //If not Embedded Message, it may be attachment object or attchment
                        else if (splitStr[splitStr.Length - 2].Contains(MsgConstants.AttachmentObj)
                            && splitStr[splitStr.Length - 1] == MsgConstants.Properties.Name)
                        {
                            //read the properties of current Attachment
                            string attachFolderName = splitStr[splitStr.Length - 2];
                            // Created before reading so that the finally block can still add it,
                            // with whatever was filled in, when ReadProperties throws partway.
                            var attachObj = new AttachObj(attachFolderName);

                            try
                            {
                                propertyStm = m_reader.RetrieveInternalFileStream(str);
                                strRoot = baseRoot.Clone().ToString();

                                // Cut the Storage name from the path
                                if (strRoot.LastIndexOf("\\") < strRoot.LastIndexOf("__recip_version1.0"))
                                {
                                    // Example: strRoot '\__recip_version1.0_#00000000' has its
                                    // last backslash at index 0 and the recipient name at index 1,
                                    // so it is cut to ''. With no recipients, both indexes are -1
                                    // and nothing is cut.
                                    strRoot = strRoot.Substring(0, strRoot.LastIndexOf("\\"));
                                }

                                // Attachment substreams are looked up inside the attachment's own
                                // storage under the root.
                                ReadProperties(strRoot + "\\" + attachFolderName, propertyStm, MsgConstants.Properties.PropertyStorage.Attachment,
                                    ref nextRecId, ref nextAttachId, ref recCount, ref attachCount, attachObj);
                            }
                            catch (Exception e)
                            {
                                // Failures are reported as InvalidParameterException, and parsing
                                // continues with the next path.
                                ErrorHandler.ReportError(new InvalidParameterException(e.Message));
                            }
                            finally
                            {
                                // Runs even after a failure; the attachment is kept only if its
                                // Name, set from the display name or the long filename, is
                                // non-blank after trimming.
                                if (!string.IsNullOrEmpty(attachObj.Name.Trim()))
                                {
                                    m_msg.AddAttachObj(attachObj);
                                }
                            }
                        }
                    }
                }
            }
            catch (ConversionException)
            {
                // Conversion errors keep their type; anything else is wrapped in
                // UnexpectedErrorException.
                throw;
            }
            catch (Exception e)
            {
                throw new UnexpectedErrorException("MSG reader", e);
            }

            #endregion

            #region Parse attachments

            // Every stream exactly one embedded-message level deeper than this reader; each one
            // lies inside an embedded message that needs its own reader.
            List<string> embeddedMessageFolders = m_reader.GetAllStreamPaths().FindAll(p => StringCount(p, dirConst) == stackLevel + 1);
            // Sentinel that cannot equal a storage name, so the first folder always triggers a
            // parse.
            string prevAttachFolder = "\t\t\n";
            foreach (string streamPath in embeddedMessageFolders)
            {
                // Cuts from the backslash before the last embedded-message name.
                // '\__attach_version1.0_#00000000\__substg1.0_3701000D\__properties_version1.0'
                // becomes '\__attach_version1.0_#00000000', and its last segment is the folder.
                string newAttachFolder = streamPath.Remove(streamPath.LastIndexOf(dirConst) - 1);
                string[] path = newAttachFolder.Split('\\');
                newAttachFolder = path[path.Length - 1];
                // Consecutive paths from the same folder are parsed once; a folder whose paths are
                // not adjacent in the list is parsed again.
                if (newAttachFolder != prevAttachFolder)
                {
                    // Recursion on the shared stream: the nested reader repeats this whole process
                    // at depth + 1 and writes into the same profile.
                    MsgReader embededMsgReader = new MsgReader(inStm, stackLevel + 1, newAttachFolder, profile);
                    // Find current attachment and update with actual message reference
                    AttachObj currentAttach = m_msg.AttachedObj.FirstOrDefault(x => x.AttachmentFolder == newAttachFolder);
                    // When no attachment with this folder was kept, for example because its name
                    // was blank, the nested message is dropped.
                    if (currentAttach != null)
                    {
                        currentAttach.Message = embededMsgReader.m_msg;
                    }

                    prevAttachFolder = newAttachFolder;
                }
            }

            #endregion

        }

        /// <summary>
        /// Counts matches by repeatedly deleting the first one; a path with two embedded-message
        /// segments returns 2.
        /// </summary>
        private int StringCount(string str, string strToFind)
        {
            int counter = 0;
            while (str.IndexOf(strToFind) != -1)
            {
                str = str.Remove(str.IndexOf(strToFind), strToFind.Length);
                counter++;
            }

            return counter;
        }

        /// <summary>
        /// Accepts a path only at the given depth. Below the top level, the storage just before the
        /// last embedded-message segment must also equal attachFolder.
        /// </summary>
        private bool RightFile(string str, int stackLevel, string attachFolder)
        {
            if (StringCount(str, dirConst) != stackLevel)
            {
                return false;
            }

            if (stackLevel > 0)
            {
                // Example at depth 1: '\__attach_version1.0_#00000001\__substg1.0_3701000D\x' is
                // cut to '\__attach_version1.0_#00000001', and its last segment is compared with
                // attachFolder.
                string[] splitStr = str.Remove(str.LastIndexOf(dirConst) - 1).Split('\\');
                return attachFolder == splitStr[splitStr.Length - 1];
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Reads one properties stream: it skips the header, then decodes each 16-byte entry. Root
        /// is the storage path used to build substream names and type is a PropertyStorage value.
        /// attachedObject receives Attachment properties and is null for the other kinds.
        /// </summary>
        public void ReadProperties(string Root, InternalFileStream propertyStm, int type,
            ref UInt64 nextRecId, ref UInt64 nextAttachId, ref UInt64 recCount, ref UInt64 attachCount, AttachObj attachedObject)
        {
            // The stream may already have been read, so reading starts again from offset 0.
            propertyStm.Seek(0, SeekOrigin.Begin);

            // Skip unused bytes.
            int headerSize = 0;
            switch (type)
            {
                case MsgConstants.Properties.PropertyStorage.TopLevel:
                case MsgConstants.Properties.PropertyStorage.EmbeddedMsg:
                    // Both headers begin with 8 reserved bytes and four 4-byte counts, 24 bytes in
                    // all; TopLevel adds 8 more reserved bytes for 32.
                    headerSize = type == MsgConstants.Properties.PropertyStorage.TopLevel ? 32 : 24;
                    propertyStm.Read(new byte[8], 8);
                    // Overwrites the caller's counters. Recipient and Attachment headers carry no
                    // counts and leave them untouched.
                    nextRecId = ParseUnsignedLong(propertyStm);
                    nextAttachId = ParseUnsignedLong(propertyStm);
                    recCount = ParseUnsignedLong(propertyStm);
                    attachCount = ParseUnsignedLong(propertyStm);
                    if (type == MsgConstants.Properties.PropertyStorage.TopLevel)
                        propertyStm.Read(new byte[8], 8);
                    break;
                case MsgConstants.Properties.PropertyStorage.Recipient:
                case MsgConstants.Properties.PropertyStorage.Attachment:
                    headerSize = 8;
                    propertyStm.Read(new byte[8], 8);
                    break;
            }

            // Any remainder under 16 bytes is ignored: a 200-byte TopLevel stream gives (200 - 32)
            // / 16 = 10 entries. An unlisted type skips no header.
            int numEntries = ((int)propertyStm.Length - headerSize) / 16;

            byte[] tmp = new byte[16];
            for (int i = 0; i < numEntries; i++)
            {
                // Get existing entry.
                propertyStm.Read(tmp, 16);
                // Entry layout: bytes 0-1 hold the type and bytes 2-3 the ID, both little-endian;
                // bytes 4-7 hold flags and bytes 8-15 the value or size.
                string propType = null, id = null, flags = null;
                string val = string.Empty;

                // Loop to rearrange the bytes and create strings.
                int j;
                // Reads bytes 3 then 2 for the ID, and the second loop continues with bytes 1 and
                // 0 for the type, as lowercase hex: bytes 1F 00 1D 0E give type '001f' and ID
                // '0e1d'.
                for (j = 3; j >= 2; j--)
                {
                    val = Convert.ToString(tmp[j], 16);
                    if (val.Length == 1)
                    {
                        val = "0" + val;
                    }

                    id = id + val;
                }

                for (; j >= 0; j--)
                {
                    val = Convert.ToString(tmp[j], 16);
                    if (val.Length == 1)
                    {
                        val = "0" + val;
                    }

                    propType = propType + val;
                }

                for (j = 7; j >= 4; j--)
                {
                    val = Convert.ToString(tmp[j]);
                    if (val.Length == 1)
                    {
                        val = "0" + val;
                    }

                    flags = flags + val;
                }

                // propType is the Property type.
                int intPropType = int.Parse(propType, NumberStyles.HexNumber);
                Logger.Debug(string.Format("Found property in folder '{0}', ID '{1}', type '{2:X4}'.", Root, id, intPropType));

                // Check whether it's a fixedLengthProperty.
                if (MsgConstants.PropertyValueTypes.isFixedLength(intPropType))
                {
                    // Extract sent info if present
                    if (id.ToUpper() == MsgConstants.PropertyId.PidTagClientSubmitTime.ToUpper())
                    {
                        // The 8-byte value is little-endian, so bytes 15 down to 8 form its
                        // big-endian hex string. This runs for entries in any storage kind, so the
                        // last such entry read sets Sent.
                        string sentInfo = null;
                        for (j = 15; j >= 8; j--)
                        {
                            val = Convert.ToString(tmp[j], 16);
                            if (val.Length == 1)
                            {
                                val = "0" + val;
                            }

                            sentInfo += val;
                        }

                        m_msg.Sent = ExtractSentInfo(sentInfo);
                    }

                    // Determine unicode from StoreSupportMask
                    if (intPropType == MsgConstants.PropertyValueTypes.FixedLengthProp.PtypInteger32.value && id.ToUpper() == MsgConstants.PropertyId.PidTagStoreSupportMask.ToUpper())
                    {
                        // Bytes 11 down to 8 give the 32-bit mask; a value with the high bit set
                        // parses as a negative int, which does not change the bit test.
                        string tmpbuf = null;
                        for (j = 11; j >= 8; j--)
                        {
                            val = Convert.ToString(tmp[j], 16);
                            if (val.Length == 1)
                            {
                                val = "0" + val;
                            }

                            tmpbuf += val;
                        }

                        int intAttributes = int.Parse(tmpbuf, NumberStyles.HexNumber);
                        if ((intAttributes & MsgConstants.PropertyId.STORE_UNICODE_OK) == MsgConstants.PropertyId.STORE_UNICODE_OK)
                        {
                            // Only ever set to true; entries later in this stream and in later
                            // streams are decoded as Unicode.
                            m_isUnicode = true;
                        }
                    }
                }
                else
                {
                    string len = null;
                    // Bytes 8-11 hold the value's byte length, assembled big-endian from the
                    // little-endian entry.
                    for (j = 11; j >= 8; j--)
                    {
                        val = Convert.ToString(tmp[j], 16);
                        if (val.Length == 1)
                        {
                            val = "0" + val;
                        }

                        len += val;
                    }

                    ulong streamsize = ulong.Parse(len, NumberStyles.HexNumber);

                    // Uppercased so that the ID matches the PropertyId constants and the stream
                    // name, for example '__substg1.0_0E1D001F' for the normalized subject.
                    id = id.ToUpper();
                    propType = propType.ToUpper();
                    string curpath = Directory.GetCurrentDirectory();
                    string curStreampath = Root + "\\" + MsgConstants.VariableLengthStreamPrefix + id + propType;
                    // The current m_isUnicode is passed, so a StoreSupportMask entry affects only
                    // entries read after it.
                    ReadPropValueStream(type, curStreampath, streamsize, int.Parse(propType, NumberStyles.HexNumber), id, attachedObject, m_isUnicode);
                }
            }
        }

        /// <summary>
        /// Converts a FILETIME hex string (100-ns intervals since 1601 UTC) to text, using the
        /// configured format and time zone option.
        /// </summary>
        private string ExtractSentInfo(string Data)
        {
            long elapsed = long.Parse(Data, NumberStyles.HexNumber);
            // Fractional seconds are dropped: 36,000,005,000 intervals become 3600 seconds, which
            // is 01:00:00 on 1601-01-01 UTC.
            elapsed = elapsed / (10 * 1000 * 1000);
            DateTime time = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            time = time.AddSeconds(elapsed);

            var returnDateTimeFormat = Settings.Default.Configuration.Get(InputFormat.MSG).DateTimeFormat;
            var timezoneOffset = Settings.Default.Configuration.Get(InputFormat.MSG).DateTimeOffset.Trim().ToLowerInvariant();

            // The option is trimmed and lowercased, so ' UTC ' and 'Local' are both accepted; any
            // other value is treated as an offset.
            switch (timezoneOffset)
            {
                case "utc":
                    return time.ToString(returnDateTimeFormat);
                case "local":
                    return time.ToLocalTime().ToString(returnDateTimeFormat);
            }

            // An hour-only offset gets minutes: '5' becomes '5:00' and then '+5:00', while '-3:30'
            // passes both steps unchanged.
            if (!timezoneOffset.Contains(":"))
            {
                timezoneOffset += ":00";
            }

            if (!timezoneOffset.StartsWith("+") && !timezoneOffset.StartsWith("-"))
            {
                timezoneOffset = "+" + timezoneOffset;
            }

            var now = DateTime.Now;

            DateTimeOffset offset;
            // Appending the offset to a date string checks that it parses and yields the TimeSpan.
            // For '-3:30', Offset.Hours is -3 and Minutes is -30, so the UTC time moves back 3.5
            // hours.
            if (DateTimeOffset.TryParse(now.ToString() + timezoneOffset, out offset))
            {
                var shiftedTime = time.AddHours(offset.Offset.Hours);
                shiftedTime = shiftedTime.AddMinutes(offset.Offset.Minutes);

                DateTimeOffset shiftedOffset;
                // The shifted wall-clock time is parsed again with the same suffix, so the
                // formatted result carries the configured offset.
                if (DateTimeOffset.TryParse(shiftedTime.ToString() + timezoneOffset, out shiftedOffset))
                {
                    return shiftedOffset.ToString(returnDateTimeFormat);
                }
            }

            Logger.Debug("Invalid config option set for timezone offset in the ConversionEngine.config file: "
                + timezoneOffset + ". Defaulting to UTC");

            // An offset that fails to parse falls back to the unshifted UTC time.
            return time.ToString(returnDateTimeFormat);
        }

        /// <summary>
        /// Reads the next 4 bytes as a little-endian unsigned 32-bit value and widens it to UInt64:
        /// 03 00 00 00 gives '00000003', which is 3.
        /// </summary>
        private static UInt64 ParseUnsignedLong(InternalFileStream propertyStm)
        {
            StringBuilder buffer = new StringBuilder();
            byte[] bytes = new byte[4];
            propertyStm.Read(bytes, 4);
            for (int i = bytes.Length - 1; i >= 0; i--)
            {
                buffer.Append(bytes[i].ToString("x2"));
            }

            return ulong.Parse(buffer.ToString(), NumberStyles.HexNumber);
        }

        /// <summary>
        /// Reads a variable-length value's substream and stores it in m_msg or attachedObj, chosen
        /// by PropertyLevel (a PropertyStorage value) and propId. Combinations with no branch are
        /// read only for logging.
        /// </summary>
        public void ReadPropValueStream(int PropertyLevel, string StreamPath, UInt64 StreamSize, int propType,
            string propId, AttachObj attachedObj, bool isUnicode)
        {
            // Get the Property value.
            string strVal = null;
            switch (PropertyLevel)
            {
                case MsgConstants.Properties.PropertyStorage.Attachment:
                    // The content ID is stored only when a target attachment exists, and it also
                    // marks the attachment as having a CID.
                    if (propId == MsgConstants.PropertyId.PidTagAttachContentId)
                    {
                        if (attachedObj != null)
                        {
                            try
                            {
                                InternalFileStream attachcid = m_reader.RetrieveInternalFileStream(StreamPath);
                                byte[] bytes = new byte[attachcid.Length];
                                attachcid.Read(bytes);
                                strVal = MessageDoc.GetContent(bytes, isUnicode);
                                attachedObj.HasCid = true;
                                attachedObj.CID = strVal;
                            }
                            catch (Exception e)
                            {
                                ErrorHandler.ReportError(e);
                            }
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagDisplayName || propId == MsgConstants.PropertyId.PidTagAttachLongFilename)
                    {
                        try
                        {
                            InternalFileStream attachdisplayName = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] bytes = new byte[attachdisplayName.Length];
                            attachdisplayName.Read(bytes);
                            strVal = MessageDoc.GetContent(bytes, isUnicode);
                            // Display name and long filename write the same field, so whichever
                            // entry comes later in the properties stream wins.
                            attachedObj.Name = strVal;
                        }
                        catch (Exception e)
                        {
                            ErrorHandler.ReportError(e);
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagAttachDataBinary && attachedObj != null)
                    {
                        try
                        {
                            InternalFileStream attachdata = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] bytes = new byte[attachdata.Length];
                            attachdata.Read(bytes);
                            // Binary data is passed to AddContent rather than assigned.
                            attachedObj.AddContent(bytes);
                        }
                        catch (Exception e)
                        {
                            ErrorHandler.ReportError(e);
                        }
                    }
                    break;

                case MsgConstants.Properties.PropertyStorage.TopLevel:
                case MsgConstants.Properties.PropertyStorage.EmbeddedMsg:
                    // TopLevel and EmbeddedMsg share this branch, so an embedded message's
                    // properties fill the same fields of its reader's m_msg as a top-level message
                    // does.
                    if (propId == MsgConstants.PropertyId.PidTagNormalizedSubject)
                    {
                        try
                        {
                            InternalFileStream subject = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] bytes = new byte[subject.Length];
                            subject.Read(bytes);
                            strVal = MessageDoc.GetContent(bytes, isUnicode);
                            m_msg.Subject = strVal;
                        }
                        catch (Exception e)
                        {
                            ErrorHandler.ReportError(e);
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagDisplayBcc)
                    {
                        try
                        {
                            InternalFileStream subject = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] buf = new byte[subject.Length];
                            subject.Read(buf);
                            strVal = MessageDoc.GetContent(buf, isUnicode);
                            m_msg.Bcc = strVal;
                        }
                        catch (Exception e)
                        {
                            ErrorHandler.ReportError(e);
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagDisplayCc)
                    {
                        try
                        {
                            InternalFileStream subject = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] buf = new byte[subject.Length];
                            subject.Read(buf);
                            strVal = MessageDoc.GetContent(buf, isUnicode);
                            m_msg.Cc = strVal;
                        }
                        catch (Exception e)
                        {
                            ErrorHandler.ReportError(e);
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagRtfCompressed)
                    {
                        try
                        {
                            InternalFileStream urlname = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] buf = new byte[urlname.Length];
                            urlname.Read(buf);
                            StreamReader sr = new StreamReader(
                                new MemoryStream(RTFDecompressor.Decompress(buf)), GlobalConstants.DefaultEncoding);
                            // RTF replaces any body without a check; together with the checks
                            // below, this gives RTF priority over HTML over plain text, whatever
                            // the entry order.
                            m_msg.BodyText = new MessageDocText(sr.ReadToEnd(), MessageDocTextFormat.RTF);
                            Logger.Debug(string.Format("Decompressed RTF content is: {0}", m_msg.BodyText.Text));
                        }
                        catch (Exception e)
                        {
                            ErrorHandler.ReportError(e);
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagBodyHtml)
                    {
                        // HTML replaces only a missing body or one that is already HTML or plain
                        // text; this relies on RTF having the lowest enum value.
                        if (m_msg.BodyText == null || m_msg.BodyText.Format >= MessageDocTextFormat.HTML)
                        {
                            try
                            {
                                InternalFileStream html = m_reader.RetrieveInternalFileStream(StreamPath);
                                byte[] buf = new byte[html.Length];
                                html.Read(buf);

                                // No encoding is given, so the StreamReader default (UTF-8, with
                                // byte-order-mark detection) decodes the HTML.
                                StreamReader sr = new StreamReader(new MemoryStream(buf));
                                m_msg.BodyText = new MessageDocText(sr.ReadToEnd(), MessageDocTextFormat.HTML);
                            }
                            catch (Exception e)
                            {
                                ErrorHandler.ReportError(e);
                            }
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagSenderName)
                    {
                        try
                        {
                            InternalFileStream subject = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] buf = new byte[subject.Length];
                            subject.Read(buf);
                            strVal = MessageDoc.GetContent(buf, isUnicode);
                            m_msg.From = strVal;
                        }
                        catch (Exception e)
                        {

                            ErrorHandler.ReportError(e);
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagSenderEmailAddress)
                    {
                        try
                        {
                            InternalFileStream subject = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] buf = new byte[subject.Length];
                            subject.Read(buf);
                            strVal = MessageDoc.GetContent(buf, isUnicode);
                            m_msg.FromAddress = strVal;
                        }
                        catch (Exception e)
                        {

                            ErrorHandler.ReportError(e);
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagSentRepresentingName)
                    {
                        try
                        {
                            InternalFileStream subject = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] buf = new byte[subject.Length];
                            subject.Read(buf);
                            strVal = MessageDoc.GetContent(buf, isUnicode);
                            m_msg.OnBehalf = strVal;
                        }
                        catch (Exception e)
                        {

                            ErrorHandler.ReportError(e);
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagSentRepresentingEmailAddress)
                    {
                        try
                        {
                            InternalFileStream subject = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] buf = new byte[subject.Length];
                            subject.Read(buf);
                            strVal = MessageDoc.GetContent(buf, isUnicode);
                            m_msg.OnBehalfAddress = strVal;
                        }
                        catch (Exception e)
                        {
                            ErrorHandler.ReportError(e);
                        }
                    }
                    else if (propId == MsgConstants.PropertyId.PidTagBody)
                    {
                        // Plain text is taken only when there is no body yet or the body is
                        // already plain text.
                        if (m_msg.BodyText == null || m_msg.BodyText.Format >= MessageDocTextFormat.PlainText)
                        {
                            try
                            {
                                InternalFileStream body = m_reader.RetrieveInternalFileStream(StreamPath);
                                byte[] buffer = new byte[body.Length];
                                body.Read(buffer);
                                // Uses the Unicode flag as it stands at this point: UTF-16 when
                                // set, the StreamReader default otherwise.
                                StreamReader bodyreader = m_isUnicode ?
                                    new StreamReader(new MemoryStream(buffer), Encoding.Unicode) :
                                    new StreamReader(new MemoryStream(buffer));
                                m_msg.BodyText = new MessageDocText(bodyreader.ReadToEnd(), MessageDocTextFormat.PlainText);
                            }
                            catch (Exception e)
                            {
                                ErrorHandler.ReportError(e);
                            }
                        }
                    }
                    break;

                case MsgConstants.Properties.PropertyStorage.Recipient:
                    // The two IDs go to separate recipient lists through their own Add calls;
                    // other recipient IDs are only logged.
                    if (propId == MsgConstants.PropertyId.PidTagPrimarySmtpAddress || propId == MsgConstants.PropertyId.PidTagDisplayName)
                    {
                        try
                        {
                            InternalFileStream subject = m_reader.RetrieveInternalFileStream(StreamPath);
                            byte[] buf = new byte[subject.Length];
                            subject.Read(buf);
                            strVal = MessageDoc.GetContent(buf, isUnicode);
                            if (propId == MsgConstants.PropertyId.PidTagPrimarySmtpAddress)
                            {
                                m_msg.AddRecipientAddress(strVal);
                            }
                            else if (propId == MsgConstants.PropertyId.PidTagDisplayName)
                            {
                                m_msg.AddRecipientName(strVal);
                            }
                        }
                        catch (Exception e)
                        {
                            ErrorHandler.ReportError(e);
                        }
                    }
                    else
                    {
                        Logger.Debug("Unhandled recipient property ID: " + propId);
                    }
                    break;
            }

            // Reached whenever no branch set strVal, including body, RTF and attachment-data
            // properties, whose streams are therefore read a second time. The result, decoded as
            // non-Unicode, is used only in the debug log.
            if (strVal == null)
            {
                try
                {
                    InternalFileStream test = m_reader.RetrieveInternalFileStream(StreamPath);
                    byte[] tempbuf = new byte[test.Length];
                    test.Read(tempbuf);
                    strVal = MessageDoc.GetContent(tempbuf, false);
                }
                catch (Exception e)
                {
                    Logger.Debug(string.Format("Unhandled exception reading property value: {0}", e.ToString()));
                }
            }

            Logger.Debug(string.Format("Property value is '{0}'.", strVal));
        }
    }

    /// <summary>
    /// Expands the PidTagRtfCompressed value: a 16-byte header of four little-endian 32-bit fields,
    /// followed by either raw RTF or data built from literals and back-references.
    /// </summary>
    internal class RTFDecompressor
    {
        private enum CompType
        {
            /// <summary>
            /// Uncompressed 'MELA'
            /// </summary>
            UNCOMPRESSED = 1095517517,

            /// <summary>
            /// Compressed 'LZFu'
            /// </summary>
            COMPRESSED = 1967544908
        }

        /// <summary>
        /// Returns exactly decompressedSize bytes; throws on input shorter than the header, a size
        /// that fails the checks, or an unknown type.
        /// </summary>
        public static byte[] Decompress(byte[] src)
        {
            // Text placed ahead of the output so that early back-references can point into it; it
            // is removed again before returning.
            var PREBUF = Encoding.UTF8.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");
            byte[] output;
            int srcpos = 0;
            int destpos = 0;

            // Input under 16 bytes cannot hold the header.
            if (src == null || src.Length < 16)
            {
                throw new Exception("Invalid Compressed RTF header");
            }

            ReadLong(src, srcpos);
            srcpos += 4;
            // The size arrives as an unsigned 32-bit value; values from 2^31 upward turn negative
            // in the int cast and are rejected below.
            var decompressedSize = (int)ReadLong(src, srcpos);
            srcpos += 4;
            // An unrecognised number still casts to CompType and ends in the final else.
            var compType = (CompType)ReadLong(src, srcpos);
            srcpos += 4;

            // Skip the CRC
            srcpos += 4;

            if (decompressedSize < 0)
            {
                throw new Exception("Invalid Compressed RTF header");
            }

            if (compType == CompType.UNCOMPRESSED)
            {
                // Uncompressed data must fit in the bytes after the header, and the copy starts at
                // offset 16.
                if (decompressedSize > src.Length - srcpos)
                {
                    throw new Exception("Invalid Compressed RTF header");
                }

                output = new byte[decompressedSize];
                Array.Copy(src, srcpos, output, destpos, decompressedSize);
            }
            else if (compType == CompType.COMPRESSED)
            {
                // A two-byte reference expands to at most 17 bytes, so the input bounds the output size.
                if ((long)decompressedSize > (long)(src.Length - srcpos) * 17 / 2)
                {
                    // Example: with 100 bytes after the header, a declared size above 850 is
                    // rejected.
                    throw new Exception("Invalid Compressed RTF header");
                }

                // Output begins with PREBUF, and the loop stops once the buffer is full, so any
                // input after the last needed token is ignored.
                output = new byte[PREBUF.Length + decompressedSize];
                Array.Copy(PREBUF, 0, output, 0, PREBUF.Length);
                destpos = PREBUF.Length;

                var writeflags = 0;
                var flags = 0;
                while (destpos < output.Length)
                {
                    // One control byte governs eight tokens, read low bit first. Tokens 0, 8, 16
                    // and so on fetch a new control byte, and the others shift the current one
                    // right. A control byte of 0x05 makes tokens 0 and 2 references and the rest
                    // literals.
                    flags = writeflags++ % 8 == 0 ? ReadInt(src, srcpos++) : flags >> 1;
                    if ((flags & 1) == 1)
                    {
                        int offset = ReadInt(src, srcpos++);
                        int value = ReadInt(src, srcpos++);
                        // A reference holds 12 bits of offset and 4 bits of length: bytes 0x12
                        // 0x34 give offset 0x123 = 291 and length 4 + 2 = 6.
                        offset = (offset << 4) | (value >> 4);
                        value = (value & 0xf) + 2;

                        // The offset counts within the 4096-byte block that holds destpos; if that
                        // lands at or past destpos, it refers to the previous block. With destpos
                        // 5000, offset 100 gives 4196, while offset 1000 gives 5096 and becomes
                        // 1000.
                        offset = (destpos / 4096) * 4096 + offset;
                        if (offset >= destpos)
                        {
                            offset -= 4096;
                        }

                        // A reference that falls before the start of the buffer is rejected.
                        if (offset < 0)
                        {
                            throw new Exception("Invalid Compressed RTF reference");
                        }

                        int end = offset + value;
                        // Copying byte by byte lets a reference overlap the bytes it writes:
                        // offset destpos - 1 with length 5 repeats one byte five times.
                        while (offset < end && destpos < output.Length)
                        {
                            output[destpos++] = output[offset++];
                        }
                    }
                    else
                    {
                        // A literal token copies one input byte.
                        output[destpos++] = src[srcpos++];
                    }
                }

                // copy result over input buffer and shrink to fit
                src = output;
                // Drops the PREBUF prefix so that the result is exactly decompressedSize bytes.
                output = new byte[decompressedSize];
                Array.Copy(src, PREBUF.Length, output, 0, decompressedSize);
            }
            else
            {
                throw new Exception("Unknown compression type: " + compType.ToString() + ", failed to process RTF.");
            }

            return output;
        }

        private static int ReadInt(byte[] buf, int offset)
        {
            // The byte as a value from 0 to 255.
            return buf[offset] & 0xff;
        }

        /// <summary>
        /// Little-endian 32-bit read: bytes 01 02 00 00 give 513.
        /// </summary>
        private static long ReadLong(byte[] buf, int offset)
        {
            return ((buf[offset + 0] & 0xffL)
                        | ((buf[offset + 1] & 0xffL) << 8)
                        | ((buf[offset + 2] & 0xffL) << 16)
                        | ((buf[offset + 3] & 0xffL) << 24))
                        & 0xffffffffL;
        }
    }
}
