using System;
using System.Collections.Generic;

namespace RallaRen
{
    /// <summary>
    /// Defines the interactive behavior that occurs when an
    /// annotation is activated
    /// </summary>
    internal abstract class ActionObject
    {
        /// <summary>
        /// Destination (external reference) to which this object maps
        /// </summary>
        protected PDFObject m_D;

        protected bool m_isExternalReference;
        /// <summary>
        /// Defines the mapping of the object
        /// </summary>
        protected string m_destination = null;
        
        /// <summary>
        /// Destination to which this object is mapped to 
        /// </summary>
        public string Destination
        {
            get { return m_destination; }
        }
        /// <summary>
        /// Return whether or not the Destination is an external resource
        /// </summary>
        public bool IsExternalReference
        {
            get { return m_isExternalReference; }
        }

        /// <summary>
        /// Reads the destination from D, or from Dest when D is absent; subclasses decide how to
        /// read it.
        /// </summary>
        protected ActionObject(PDFObject obj)
        {
            if (obj != null && obj.ObjType == PDFObject.ObjectType.Dictionary)
            {
                m_D = ((DictionaryObject)obj).GetValue("D");
                if (m_D == null)
                {
                    //In some cases D object is not contained within the dictionary object
                    //Since the PDF specs says it is optional, we check for 'Dest' also
                    m_D = ((DictionaryObject)obj).GetValue("Dest");
                }
            }

        }
    }

    /// <summary>
    /// Associates this destination with internal resource
    /// </summary>
    internal class GoToAction : ActionObject
    {
        public GoToAction(PDFObject obj)
            : base(obj)
        {
            // Only string destinations are taken as named internal targets; array or name
            // destinations leave Destination null.
            if (m_D != null && m_D.ObjType == PDFObject.ObjectType.String)
            {
                m_destination = ((StringObject)m_D).value;
                m_isExternalReference = false;
            }
           
        }
    }

    /// <summary>
    /// Associates this instance with an external resource
    /// </summary>
    internal class URIAction : ActionObject
    {
        public URIAction(PDFObject obj)
            : base(obj)
        {
            // The URI entry is read from the action dictionary itself, not from D or Dest.
            if (obj != null && obj is DictionaryObject)
            {
                StringObject uriObject = (obj as DictionaryObject).GetValue("URI") as StringObject;
                if (uriObject != null)
                {
                    m_destination = uriObject.value;
                    m_isExternalReference = true;
                }
            }
        }
    }
}
