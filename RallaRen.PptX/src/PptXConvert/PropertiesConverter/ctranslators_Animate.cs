using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml.Presentation;

namespace PptXConvert.PropertiesConverter
{
    /// <summary>
    /// One command of a motion path; X or Y stays null when the path supplied fewer than two
    /// numbers after it.
    /// </summary>
    public class PptxAnimateMotionAction
    {
        public float? X { get; set; }
        public float? Y { get; set; }
        public AnimateMotionActionType Type { get; set; }
    }

    public class PptXAnimateMotionPath
    {
        public PptXAnimateMotionPath(string path)
        {
            List<PptxAnimateMotionAction> actions = new List<PptxAnimateMotionAction>();
            // Tokens are split on single spaces only, so doubled spaces give empty tokens, which
            // fail to parse and are ignored.
            var vectors = path.Split(' ');
            foreach (var vector in vectors)
            {
                if (vector == "M")
                {
                    actions.Add(new PptxAnimateMotionAction() { Type = AnimateMotionActionType.MoveTo });
                }
                else if (vector == "L")
                {
                    actions.Add(new PptxAnimateMotionAction() { Type = AnimateMotionActionType.LineTo });
                }
                else if (vector == "C")
                {
                    actions.Add(new PptxAnimateMotionAction() { Type = AnimateMotionActionType.CurveTo });
                }
                else if (vector == "Z")
                {
                    actions.Add(new PptxAnimateMotionAction() { Type = AnimateMotionActionType.CloseLoop });
                }
                else if (vector == "E")
                {
                    actions.Add(new PptxAnimateMotionAction() { Type = AnimateMotionActionType.End });
                }
                else
                {
                    // A number token before any command leaves the list empty, so Last()
                    // throws; the path must open with a command.
                    var lastAction = actions.Last();
                    // Tokens that fail to parse are skipped. The first number fills X, the second
                    // Y, and any further numbers for the same command are dropped, so "M 0.5 0.25
                    // L 1 0" gives MoveTo(0.5, 0.25) then LineTo(1, 0). A curve's later pairs
                    // replace the earlier ones, so "C 0 1 1 1 1 0" gives CurveTo(1, 0), its end point.
                    if (double.TryParse(vector, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedDouble))
                    {
                        if(!lastAction.X.HasValue || (lastAction.Type == AnimateMotionActionType.CurveTo && lastAction.Y.HasValue))
                        {
                            lastAction.X = (float)parsedDouble;
                            lastAction.Y = null;
                        }
                        else if(!lastAction.Y.HasValue)
                        {
                            lastAction.Y = (float)parsedDouble;
                        }
                    }
                }
            }
            OrderedPathActions = actions;
        }

        public IEnumerable<PptxAnimateMotionAction> OrderedPathActions { get; private set; }
    }
}
