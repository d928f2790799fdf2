/*
 * Collects the UI elements hit by a geometry hit test. The callback records each UIElement whose
 * intersection is not empty and always returns Continue, so the test visits every candidate.
 */
namespace RallaRen.Silverlight
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A collection of hit test results.
    /// </summary>
    internal class HitTestResultCollection
    {
        public HitTestResultBehavior HitTestCallback(HitTestResult result)
        {
            // The cast throws for any other kind of result, so this callback only suits geometry
            // hit tests.
            GeometryHitTestResult geohit = (GeometryHitTestResult)result;
            UIElement uie = result.VisualHit as UIElement;
            if (uie != null && geohit.IntersectionDetail != IntersectionDetail.Empty)
                Hits.Add(uie);
            return HitTestResultBehavior.Continue;
        }

        public List<UIElement> Hits = new List<UIElement>();
    }
}
