/*
 * Kinds of MIME part told apart when a message is split; the splitter keeps no Xml or Unknown
 * parts.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.Output;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    /// <summary>
    /// Enums
    /// </summary>
    internal enum ContentType
    {
        Xml,
        MIME,
        Text,
        Image,
        Attachment,
        Html,
        Rtf,
        Unknown
    };
}
