/*
 * Base for one part of an e-mail message. Each part keeps its raw text and its parent EMLDocument,
 * and subclasses parse and convert it. AppendToInMemoryDocument adds the converted result to the
 * parent's output, and the base Split records on the parent the type of the first part that
 * reaches it.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen {
  /// <summary>
  /// Generic class for a single EML-Part.
  /// </summary>
  abstract class BaseEMLObject {
    
    protected string m_data = null;
    protected List<BaseEMLObject> m_children = new List<BaseEMLObject>(5);
    protected Document m_inMemoryDocument = null;
    protected EMLDocument m_parentDoc = null;

    public BaseEMLObject(EMLDocument parentDoc, string data)
    {
      this.m_data = data;
      this.m_parentDoc = parentDoc;
    }

    public abstract void Parse();

    public abstract void ConvertToInMemoryDocument(RequestParameters rp);

    public virtual void Split(SourceDocumentProfile profile)
    {
      // typeof(Nullable) is the parent's "not yet set" marker, so only the first part to call this
      // base method sets the type.
      if (m_parentDoc.FirstChildType == typeof(Nullable))
        m_parentDoc.FirstChildType = this.GetType();
    }

    public virtual void AppendToInMemoryDocument(Document document)
    {
        // A part that produced no converted document adds nothing to the output.
        if (m_inMemoryDocument == null)
            return;         
        document.Append(m_inMemoryDocument);
    }

    public Document InMemoryDocument
    {
      get { return m_inMemoryDocument; }
    }
  }
}
