/*
 * Evaluates a PDF stitching (type 3) function of one input. The input's Domain is split at the
 * Bounds values into subdomains, each served by one child function built from the Functions array.
 * Evaluation picks the subdomain holding the input, maps the input from that subdomain onto the
 * matching Encode pair, and returns what that child function yields.
 */
using System;
using System.Linq;

#pragma warning disable 1587 // CS1587: XML comment is not placed on a valid language element

namespace RallaRen
{
    class PDFStitchingFunction : PDFFunction
    {
        double[] m_encode;
        double[] m_bounds;
        PDFFunction[] m_functions;

        public PDFStitchingFunction(DictionaryObject functionDictionary, PDFDocument pdfDocument)
            : base (functionDictionary, pdfDocument)
        {
            // Any failure while reading the dictionary, including the CorruptedDataException
            // thrown for a missing Bounds or Encode, reaches the caller as
            // UnexpectedErrorException.
            try
            {
                ExtractPropertiesType3(functionDictionary, pdfDocument);
            }
            catch (Exception err)
            {
                throw new UnexpectedErrorException("PDF stitching function", err);
            }
        }

        void ExtractPropertiesType3(DictionaryObject functionDictionary, PDFDocument pdfDocument)
        {
            ArrayObject functionsObject = pdfDocument.GetPdfObject(functionDictionary.GetValue("Functions")) as ArrayObject;
            m_functions = new PDFFunction[functionsObject.Count];
            
           for (int i = 0; i < functionsObject.Count; i++)
           {
                 m_functions[i] = PDFFunction.Create(functionsObject[i], pdfDocument);
           }

             
            ArrayObject k = pdfDocument.GetPdfObject(functionDictionary.GetValue("Bounds")) as ArrayObject;
            if (k == null) 
                { throw new CorruptedDataException("Bounds parameter from functiontype3", new Exception("Missing Bounds parameter from functiontype3")); }

            m_bounds = new double[k.Count];
            for (int i = 0; i < k.Count; i++)
            {
                 m_bounds[i] = ((NumericObject)k[i]).Val;
            }
            
            ArrayObject e = pdfDocument.GetPdfObject(functionDictionary.GetValue("Encode")) as ArrayObject;
            if (e == null)
                { throw new CorruptedDataException("Encode parameter from functiontype3", new Exception("Missing Encode parameter from functiontype3")); }
            m_encode = new double[e.Count];
            for (int i = 0; i < e.Count; i++)
            {
                 m_encode[i] = ((NumericObject)e[i]).Val;
            }



        }

        /// <summary>
        /// Returns the index of the first bound greater than value, so a value equal to a bound
        /// belongs to the next subdomain. For example, with Bounds [0.3, 0.6], 0.2 gives 0, 0.3
        /// gives 1 and 0.7 gives 2. The result indexes both m_functions and the Encode pairs.
        /// </summary>
        int GetDomainNumber(double value)
        {
            if (m_bounds.Length == 0)
                return 0;
            for (int i = 0; i < m_bounds.Length; i++)
            {
                if (value < m_bounds[i])
                    return i;
            }
            return m_bounds.Length;
        }

        /// <summary>
        /// Subdomain i runs from the previous bound (or DomainLow) to the next bound (or
        /// DomainHigh) and is mapped onto Encode[2i]..Encode[2i+1]. For example, with Domain [0,1],
        /// Bounds [0.5] and Encode [0,1,1,0], 0.75 falls in subdomain 1, which runs 0.5..1 and maps
        /// onto 1..0, giving 0.5.
        /// </summary>
        double ApplyEncoding(double value, int domainNumber)
        {
            if (domainNumber == 0)
                return interpolate(value, DomainLow[0], m_bounds.Length == 0 ? DomainHigh[0] : m_bounds[0], m_encode[2 * domainNumber], m_encode[2 * domainNumber + 1]);
            else if (domainNumber == 1)
                return interpolate(value, m_bounds[0], m_bounds.Length == 1 ? DomainHigh[0] : m_bounds[1], m_encode[2 * domainNumber], m_encode[2 * domainNumber + 1]);
            else if (domainNumber == m_bounds.Length)
                return interpolate(value, m_bounds[domainNumber - 1], DomainHigh[0], m_encode[2 * domainNumber], m_encode[2 * domainNumber + 1]);
            else
                return interpolate(value, m_bounds[domainNumber - 1], m_bounds[domainNumber], m_encode[2 * domainNumber], m_encode[2 * domainNumber + 1]);

        }

        /// <summary>
        /// Swapping both pairs together keeps the same line through the two end points, so the
        /// result does not depend on which end comes first.
        /// </summary>
        double interpolate(double x, double xmin, double xmax, double ymin, double ymax)
        {
            if (xmax < xmin)
            {
                Swap(ref xmin, ref xmax);
                Swap(ref ymin, ref ymax);
            }
            return ((ymax - ymin) / (xmax - xmin)) * (x - xmin) + ymin;

        }

        static void Swap(ref double xmin, ref double xmax)
        {
            double temp = xmin;
            xmin = xmax;
            xmax = temp;
        }
        protected override double[] GetFunctionValueSpecific(double inputValue)
        {
            double[] value;
            int domainNumber = GetDomainNumber(inputValue);

            value = m_functions[domainNumber].GetFunctionValue(ApplyEncoding(inputValue, domainNumber));

            return value;
        }
        /// <summary>
        /// Only one input is accepted; this array form just forwards it to the scalar overload.
        /// </summary>
        protected override double[] GetFunctionValueSpecific(double[] inputValues)
        {
            if (inputValues.Length == 1)
            {
                return GetFunctionValueSpecific(inputValues[0]);
            }
            else
            {
                throw new InvalidParameterException("Type3 functions must have only 1 input value");
            }
        }




    }
}
