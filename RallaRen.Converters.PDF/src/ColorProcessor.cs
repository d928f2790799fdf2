/*
 * Applies PDF color operators to the graphic state on top of the stack. CS/cs set only a color
 * space, SC/SCN/sc/scn build a color in the space already held for that side, and G/g, RG/rg and
 * K/k set a device space and its color together. Uppercase operators change stroking and lowercase
 * ones filling. The held resources go into every color space and color built here, and
 * SetResources swaps them for later operators.
 */
using System.Collections.Generic;

namespace RallaRen {
    internal class ColorProcessor {
        private PDFDocument m_doc;
        private PDFResources m_resources;
        internal PDFResources Resources {
            get {
                return m_resources;
            }
        }

        public ColorProcessor(PDFDocument _doc, PDFResources _resources) {
            m_doc = _doc;
            m_resources = _resources;
        }

        /// <summary>
        /// Unlisted operators are ignored. The stack must not be empty, since every branch uses
        /// Peek, which throws on an empty stack; only the top state changes.
        /// </summary>
        public void Process(Stack<GraphicState> states, string data, string op) {
            switch (op) {
                case "CS":
                case "cs":
                    // Only the color space name is trimmed; color operands are passed on as given.
                    data = data.Trim();
                    ProcessColorSpace(states, data, op);
                    break;
                case "SC":
                case "SCN":
                case "sc":
                case "scn":
                    ProcessColor(states, data, op);
                    break;
                case "G":
                case "g":
                case "RG":
                case "rg":
                case "K":
                case "k":
                    ProcessColorSpaceAndColor(states, data, op);
                    break;
            }
        }

        private void ProcessColorSpace(Stack<GraphicState> states, string data, string op) {
            var colorspace = new PDFColorSpace(data, m_resources, m_doc);
            // The exact operator decides the side here, not IsStrokingColor: CS sets the stroke
            // color space and cs the fill one.
            if (op == "CS") {
                states.Peek().CurrentStrokeColorSpace = colorspace;
            } else {
                states.Peek().CurrentColorSpace = colorspace;
            }
        }

        private void ProcessColor(Stack<GraphicState> states, string data, string op) {
            bool isStrokingColor = IsStrokingColor(op);

            // The space passed to PDFColor is whatever the top state already holds for that side,
            // so an earlier CS/cs or device color operator decides it.
            var currentColorSpace = isStrokingColor ? states.Peek().CurrentStrokeColorSpace : states.Peek().CurrentColorSpace;
            if (isStrokingColor)
                states.Peek().CurrentStrokeColor =
                    new PDFColor(data, currentColorSpace, m_resources, m_doc);
            else
                states.Peek().CurrentColor = new PDFColor(data, currentColorSpace, m_resources, m_doc);
        }

        private void ProcessColorSpaceAndColor(Stack<GraphicState> states, string data, string op) {
            bool isStrokingColor = IsStrokingColor(op);

            PDFColorSpace colorSpace = null;
            PDFColor color = null;
            switch (op) {
                case "RG":
                case "rg":
                    colorSpace = new PDFColorSpace(ColorSpaceValue.DeviceRGB);
                     break;
                case "K":
                case "k":
                    colorSpace = new PDFColorSpace(ColorSpaceValue.DeviceCMYK);
                    break;
                case "G":
                case "g":
                    colorSpace = new PDFColorSpace(ColorSpaceValue.DeviceGray);
                    break;
                default:
                    colorSpace = new PDFColorSpace();
                    break;
            }

            color = new PDFColor(data, colorSpace, m_resources, m_doc);
            GraphicState currentState = states.Peek();
            // Color and space are replaced together, so after "rg" a following "sc" is built
            // against DeviceRGB.
            if (isStrokingColor) {
                currentState.CurrentStrokeColor = color;
                currentState.CurrentStrokeColorSpace = colorSpace;
            } else {
                currentState.CurrentColor = color;
                currentState.CurrentColorSpace = colorSpace;
            }
        }

        /// <summary>
        /// SC, SCN, K, G and RG count as stroking; any other operator, every lowercase one
        /// included, counts as fill.
        /// </summary>
        private bool IsStrokingColor(string op) {
            if (op == "SC" || op == "SCN" || op == "K" || op == "G" || op == "RG")
                return true;
            return false;
        }

        /// <summary>
        /// Only spaces and colors built afterwards use these resources; ones already stored in
        /// states are unchanged.
        /// </summary>
        public void SetResources(PDFResources newResources) {
            m_resources = newResources;
        }
    }
}
