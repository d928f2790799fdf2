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
                else
                {
                    // A number token before any "M" or "L" leaves the list empty, so Last()
                    // throws; the path must open with a command.
                    var lastAction = actions.Last();
                    // Tokens that fail to parse are skipped. The first number fills X, the second
                    // Y, and any further numbers for the same command are dropped, so "M 0.5 0.25
                    // L 1 0" gives MoveTo(0.5, 0.25) then LineTo(1, 0).
                    if (double.TryParse(vector, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedDouble))
                    {
                        if(!lastAction.X.HasValue)
                        {
                            lastAction.X = (float)parsedDouble;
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
