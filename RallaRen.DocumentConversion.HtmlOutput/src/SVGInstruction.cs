/*
 * Contract for one path command: append its text, widen a bounding rectangle and report its end
 * point.
 */
using System.Text;
using System.Windows;

namespace RallaRen.DocumentConversion.HtmlOutput
{
  public abstract class SVGInstruction
  {
    #region methhods

    public abstract void UpdateBoundingBox(ref Rect rect);

    public abstract void Write(StringBuilder instruction);

    public abstract Point GetEndPoint();
    #endregion
  }
}
