/*
 * A value type that groups a text box's initial and adjusted rectangles, two adjustment amounts,
 * its owning drawing and its relative direction. The constructor only copies its arguments into
 * the public fields.
 */
using System.Windows;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Being a struct, each copy is independent, so changing a field on a copy read from a
    /// collection leaves the stored value unchanged.
    /// </summary>
    internal struct OverlappingTextBoxInfo
    {
        public Rect InitialRectangle;

        public Rect AdjustedRectangle;

        public double OverlappAdjustment;

        public double ExceedingAdjustment;

        public DrawingObject DrawingParent;

        public TextBoxRelativePosition Direction;

        public OverlappingTextBoxInfo(Rect _initialRectangle, Rect _adjustedRectangle,
          double _overlappAdjustment, double _exceedingAdjustment,
          DrawingObject _drawingParent, TextBoxRelativePosition _direction) {
            this.InitialRectangle = _initialRectangle;
            this.AdjustedRectangle = _adjustedRectangle;
            this.OverlappAdjustment = _overlappAdjustment;
            this.ExceedingAdjustment = _exceedingAdjustment;
            this.DrawingParent = _drawingParent;
            this.Direction = _direction;
        }
    }
}
