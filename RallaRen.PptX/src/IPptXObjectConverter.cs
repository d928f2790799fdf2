/*
 * Declares a tree of converters. Each node wraps one OpenXmlElement, is linked by Parent and
 * Children, and offers Convert and Write to an XmlWriter.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using DocumentFormat.OpenXml;

namespace RallaRen
{
    // Interface to represent pptx object converting to XPS markup
    interface IPptXObjectConverter
    {
        #region Properties

        IPptXObjectConverter Parent { get; set; }

        /// <summary>
        /// The constraint asks for the concrete PptXObjectConverter class, not this interface, so T
        /// must derive from that class.
        /// </summary>
        T GetParent<T>() where T : PptXObjectConverter;

        OpenXmlElement OpenXmlElement { get; }

        #endregion

        #region Methods

        void Convert();

        void Write(XmlWriter xmlWriter);

        #endregion

        #region Children

        List<IPptXObjectConverter> Children { get; }

        #endregion
    }
}
