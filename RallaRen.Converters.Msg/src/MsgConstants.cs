/*
 * Names and codes describing the MSG compound-file layout, which MsgReader matches against stream
 * paths and property entries. They cover storage and stream name prefixes and property value type
 * codes. Fixed-length types keep their value inline in the 16-byte entry, while variable-length
 * types keep it in a substream of its own. The remaining constants are the properties-stream kinds
 * that select a header size, and property IDs written as four uppercase hex digits.
 */
namespace RallaRen
{
    public static class MsgConstants
    {
        /// <summary>
        /// Attachment storages are named with this prefix, then '#' and an index; MsgReader
        /// recognises them by testing whether the parent segment of a properties-stream path
        /// contains this prefix.
        /// </summary>
        public const string AttachmentObj = "__attach_version1.0_";

        /// <summary>
        /// MsgReader builds each recipient storage path from this prefix, '#', and the index as
        /// eight uppercase hex digits, for example __recip_version1.0_#0000000A for index 10.
        /// </summary>
        public const string Recipient = "__recip_version1.0_";

        /// <summary>
        /// A variable-length value lives in a stream named by this prefix, the four-digit uppercase
        /// ID and the four-digit uppercase type; ID 0E1D with type 001F gives __substg1.0_0E1D001F.
        /// </summary>
        public const string VariableLengthStreamPrefix = "__substg1.0_";

        public static class PropertyValueTypes
        {
            /// <summary>
            /// Checks value types and returns true if any fixed length value type.
            /// </summary>
            /// <param name="entry">Int value to check.</param>
            /// <returns>True if fixed length value type.</returns>
            public static bool isFixedLength(int entry)
            {
                // Codes in this list make ReadProperties take the value from the entry itself
                // instead of opening a substream. 0x0001 is also declared as PtypNull under
                // VariableLengthProp, but this switch decides, so entries of that type never
                // trigger a substream lookup.
                switch (entry)
                {
                    case 0x0001:
                    case 0x0002:
                    case 0x0003:
                    case 0x0004:
                    case 0x0005:
                    case 0x0006:
                    case 0x0007:
                    case 0x000A:
                    case 0x000B:
                    case 0x0014:
                    case 0x0040:
                        return true;
                    default:
                        return false;
                }

            }

            /// <summary>
            /// Each nested class pairs a type code (value) with the width of its value in bytes
            /// (size); every width fits the 8-byte value slot at the end of a property entry.
            /// </summary>
            public static class FixedLengthProp
            {
                public static class PtypBoolean
                {
                    public const int value = 0x000B;
                    public const int size = 0x0002;
                }

                public static class PtypCurrency
                {
                    public const int value = 0x0006;
                    public const int size = 0x0008;
                }

                public static class PtypErrorCode
                {
                    public const int value = 0x000A;
                    public const int size = 0x0004;
                }

                public static class PtypFloating32
                {
                    public const int value = 0x0004;
                    public const int size = 0x0004;
                }

                public static class PtypFloating64
                {
                    public const int value = 0x0005;
                    public const int size = 0x0008;
                }

                public static class PtypFloatingTime
                {
                    public const int value = 0x0007;
                    public const int size = 0x0008;
                }

                public static class PtypInteger16
                {
                    public const int value = 0x0002;
                    public const int size = 0x0002;
                }

                public static class PtypInteger32
                {
                    public const int value = 0x0003;
                    public const int size = 0x0004;
                }

                public static class PtypInteger64
                {
                    public const int value = 0x0014;
                    public const int size = 0x0008;
                }

                public static class PtypTime
                {
                    public const int value = 0x0040;
                    public const int size = 0x0008;
                }
            }

            /// <summary>
            /// Codes whose data MsgReader reads from a __substg1.0_ stream, apart from PtypNull,
            /// which isFixedLength claims.
            /// </summary>
            public static class VariableLengthProp
            {
                public const int PtypString = 0x001F;
                public const int PtypString8 = 0x001E;
                public const int PtypBinary = 0x0102;
                public const int PtypGuid = 0x0048;
                public const int PtypServerId = 0x00FB;
                public const int PtypRestriction = 0x00FD;
                public const int PtypNull = 0x0001;
                public const int PtypUnspecified = 0x0000;
            }
        }

        /// <summary>
        /// Named-property mapping storage and its three streams; each stream name is the substream
        /// prefix plus an ID and the binary type code 0102.
        /// </summary>
        public static class NamedPropMappingStorage
        {
            public const string Name = "__nameid_version1.0";
            public const string GUIDStream = "__substg1.0_00020102";
            public const string EntryStream = "__substg1.0_00030102";
            public const string StringStream = "__substg1.0_00040102";
        }

        public static class Properties
        {
            /// <summary>
            /// Name of the properties stream that MsgReader reads in each storage it visits: the
            /// root, recipients, attachments and embedded messages.
            /// </summary>
            public const string Name = "__properties_version1.0";

            /// <summary>
            /// Selects the header that ReadProperties skips before the 16-byte entries: 32 bytes
            /// for TopLevel, 24 for EmbeddedMsg and 8 for Attachment and Recipient. It also selects
            /// which IDs ReadPropValueStream stores.
            /// </summary>
            public static class PropertyStorage
            {
                public const int TopLevel = 0x0000;
                public const int EmbeddedMsg = 0x0001;
                public const int Attachment = 0x0002;
                public const int Recipient = 0x0003;
            }
        }

        public static class PropertyId
        {
            /// <summary>
            /// Bit mask, not an ID: ReadProperties ANDs it with the PidTagStoreSupportMask value,
            /// and when the bit is set, later string values are decoded as Unicode.
            /// </summary>
            public const int STORE_UNICODE_OK = 0x00040000;
            /// <summary>
            /// These IDs are compared with == against IDs that MsgReader uppercases, so each must
            /// stay four uppercase hex digits; a lowercase letter here would never match.
            /// </summary>
            public const string PidTagAttachContentId = "3712";
            public const string PidTagAttachDataBinary = "3701";
            public const string PidTagAttachLongFilename = "3707";
            public const string PidTagBody = "1000";
            public const string PidTagBodyHtml = "1013";
            public const string PidTagClientSubmitTime = "0039";
            public const string PidTagDisplayBcc = "0E02";
            public const string PidTagDisplayCc = "0E03";
            public const string PidTagDisplayName = "3001";
            public const string PidTagDisplayTo = "0E04";
            public const string PidTagNormalizedSubject = "0E1D";
            public const string PidTagPrimarySmtpAddress = "39FE";
            public const string PidTagRtfCompressed = "1009";
            public const string PidTagSenderEmailAddress = "0C1F";
            public const string PidTagSenderName = "0C1A";
            public const string PidTagSentRepresentingEmailAddress = "0065";
            public const string PidTagSentRepresentingName = "0042";
            public const string PidTagStoreSupportMask = "340D";
        }
    }
}
