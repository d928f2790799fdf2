/*
 * Implements a PDF type 2 function: for a single input x, each output i is C0[i] + x^N * (C1[i] -
 * C0[i]). The constructor reads N, C0 and C1. When the base class found no output ranges, it sizes
 * the outputs from C0, then C1, or else to 1. A missing C0 becomes all zeros, and a missing C1
 * becomes all ones.
 */
namespace RallaRen
{
    using System;
    using System.Linq;

    /// <summary>
    /// Represents the PDF Exponential function
    /// Reference: http://developer.so-tools.de/projects/pdf-lib/wiki/Function_Dictionaries#Functiontype2-ExponentialInterpolationfunction
    /// </summary>
    class PDFExponentialInterpolationFunction : PDFFunction
    {
        private Double[] m_c0;
        private Double[] m_c1;
        /// <summary>
        /// The interpolation exponent.
        /// </summary>
        private Double m_N;

        public PDFExponentialInterpolationFunction(DictionaryObject functionDictionary, PDFDocument pdfDocument)
            : base(functionDictionary, pdfDocument)
        {
            ExtractPropertiesType2(functionDictionary, pdfDocument);
        }

        private void ExtractPropertiesType2(DictionaryObject functionDictionary, PDFDocument pdfDocument)
        {
            // N, C0 and C1 are resolved through the document, so each may be given by reference.
            NumericObject obj = pdfDocument.GetPdfObject(functionDictionary.GetValue("N")) as NumericObject;
            this.m_N = obj.Val;
            ArrayObject c0obj = pdfDocument.GetPdfObject(functionDictionary.GetValue("C0")) as ArrayObject;
            ArrayObject c1obj = pdfDocument.GetPdfObject(functionDictionary.GetValue("C1")) as ArrayObject;
            // OutputCount is 0 when the base class read no Range entry. Defaults are then sized
            // from C0, then C1, or else set to one output.
            if (OutputCount == 0)
            {
                // Need to set the output ranges since there was no range dictionary
                if (c0obj != null)
                    SetDefaultRanges(c0obj.Count);
                else if (c1obj != null)
                    SetDefaultRanges(c1obj.Count);
                else
                    SetDefaultRanges(1);
            }

            this.m_c0 = new Double[OutputCount];
            this.m_c1 = new Double[OutputCount];

            if (c0obj != null)
            {
                for (int i = 0; i < OutputCount; i++)
                {
                    this.m_c0[i] = ((NumericObject)c0obj[i]).Val;
                }
            }
            else
            {
                for (int i = 0; i < OutputCount; i++)
                {
                    this.m_c0[i] = 0;
                }
            }
            if (c1obj != null)
            {
                for (int i = 0; i < OutputCount; i++)
                {
                    this.m_c1[i] = ((NumericObject)c1obj[i]).Val;
                }
            }
            else
            {
                for (int i = 0; i < OutputCount; i++)
                {
                    this.m_c1[i] = 1;
                }
            }
        }

        protected override Double[] GetFunctionValueSpecific(Double inputValue)
        {
            Double[] toReturn = new Double[this.OutputCount];
            for (int i = 0; i < this.OutputCount; i++)
            {
                // With C0 [0] and C1 [1], input 0.5 gives 0.5 when N is 1 and 0.25 when N is 2.
                toReturn[i] = m_c0[i] + Math.Pow(inputValue, m_N) * (m_c1[i] - m_c0[i]);
            }
            return toReturn;
        }

        protected override double[] GetFunctionValueSpecific(double[] inputValues)
        {
            // This function type accepts only one input, so the array overload always throws.
            throw new NotSupportedException("Exponential interpolation function takes a single input value.");
        }

    }
}
