using System;
using System.Text;
using System.Collections.Generic;
using RallaRen.Objects.PDFFunctions;

namespace RallaRen
{
    internal abstract class PDFFunction
    {
        #region Protected Constructors

        private int m_inputCount = 0;
        private double[] m_domain_low;
        private double[] m_domain_high;
        private int m_outputCount = 0;
        private double[] m_range_low;
        private double[] m_range_high;

        protected PDFFunction(DictionaryObject functionDictionary, PDFDocument pdfDocument)
        {
            ArrayObject arrayObject;

            arrayObject = pdfDocument.GetPdfObject(functionDictionary.GetValue("Domain")) as ArrayObject;
            m_inputCount = arrayObject.Count / 2;
            m_domain_low = new double[m_inputCount];
            m_domain_high = new double[m_inputCount];

            for (int i = 0; i < m_inputCount; i++)
            {
                m_domain_low[i] = ((NumericObject)arrayObject[2 * i]).Val;
                m_domain_high[i] = ((NumericObject)arrayObject[(2 * i) + 1]).Val;
            }

            arrayObject = pdfDocument.GetPdfObject(functionDictionary.GetValue("Range")) as ArrayObject;
            if (arrayObject != null)
            {
                m_outputCount = arrayObject.Count / 2;
                m_range_low = new double[m_outputCount];
                m_range_high = new double[m_outputCount];

                for (int i = 0; i < m_outputCount; i++)
                {
                    m_range_low[i] = ((NumericObject)arrayObject[2 * i]).Val;
                    m_range_high[i] = ((NumericObject)arrayObject[(2 * i) + 1]).Val;
                }
            }
        }

        protected void SetDefaultRanges(int outputCount)
        {
            m_outputCount = outputCount;
            m_range_low = new double[m_outputCount];
            m_range_high = new double[m_outputCount];

            for (int i = 0; i < m_outputCount; i++)
            {
                m_range_low[i] = 0;
                m_range_high[i] = 1;
            }
        }

        protected int InputCount
        {
            get
            {
                return m_inputCount;
            }
        }


        protected double[] DomainLow
        {
            get
            {
                return m_domain_low;
            }
        }


        protected double[] DomainHigh
        {
            get
            {
                return m_domain_high;
            }
        }


        protected int OutputCount
        {
            get
            {
                return m_outputCount;
            }
        }

        protected double[] RangeLow
        {
            get
            {
                return m_range_low;
            }
        }


        protected double[] RangeHigh
        {
            get
            {
                return m_range_high;
            }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Creates a PDF function based on the PDF Functio object.
        /// </summary>
        /// <param name="functionObject">PDF function object.</param>
        /// <param name="pdfDocument">Instance of <see cref="PDFDocument"/> container for the PDF object.</param>       
        public static PDFFunction Create(PDFObject functionObject, PDFDocument pdfDocument)
        {
            DictionaryObject dictionary;
            if (functionObject is IndirectRef)
            {
                functionObject = pdfDocument.GetPdfObject(functionObject);
            }

            if (functionObject is StreamObject)
            {
                dictionary = (functionObject as StreamObject).StreamDictionary;
            }
            else if (functionObject is DictionaryObject)
            {
                dictionary = functionObject as DictionaryObject;
            }
            else
            {
                throw new CorruptedDataException("PDF function object", null);
            }

            FunctionType functionType = (FunctionType)(int)(pdfDocument.GetPdfObject(dictionary.GetValue("FunctionType")) as NumericObject).Val;
            switch (functionType)
            {
                case FunctionType.SampledFunction:
                    return new PDFSampledFunction(dictionary, pdfDocument, functionObject as StreamObject);

                case FunctionType.ExponentialInterpolationFunction:
                    return new PDFExponentialInterpolationFunction(dictionary, pdfDocument);

                case FunctionType.StitchingFunction:
                    return new PDFStitchingFunction(dictionary, pdfDocument);

                case FunctionType.PostScriptCalculatorFunction:
                    return new PDFPostScriptCalculatorFunction(dictionary, pdfDocument, functionObject as StreamObject);

                default:
                    throw new CorruptedDataException("PDF function type", null);
            }
        }

        /// <summary>
        /// Used to create a function entry in a DeviceNfallBack object
        /// </summary>
        /// <param name="functionObject">Can be a complete PDF function dictionary object or an indirect reference to an object</param>
        /// <param name="pdfDocument">Instance of <see cref="PDFDocument"/> container for the PDF object.</param>
        /// <returns></returns>
        public static PDFFunction GetDeviceNFallbackFunction(PDFObject functionObject, PDFDocument pdfDocument)
        {
            DictionaryObject dictionary;
            if (functionObject is IndirectRef)
            {
                functionObject = pdfDocument.GetPdfObject(functionObject);
            }

            if (functionObject is StreamObject)
            {
                dictionary = (functionObject as StreamObject).StreamDictionary;
            }
            else if (functionObject is DictionaryObject)
            {
                dictionary = functionObject as DictionaryObject;
            }
            else
            {
                throw new CorruptedDataException("PDF function object", null);
            }
            return new PDFDeviceNFallbackFunction(dictionary, pdfDocument);
        }

        #endregion

        private enum FunctionType : int
        {
            SampledFunction = 0,
            ExponentialInterpolationFunction = 2,
            StitchingFunction = 3,
            PostScriptCalculatorFunction = 4
        }

        /// <summary>
        /// Function cache and value retreival
        /// </summary>
        #region Function value from a series of input values

        #region Private Members

        private Dictionary<byte, double[]> m_functionCache = new Dictionary<byte, double[]>(256);
        private Dictionary<string, double[]> m_functionCacheN = new Dictionary<string, double[]>(256);

        #endregion

        #region Public Methods

        /// <summary>
        /// Does the actual calculation of a certain function based on an input value. Each function type has its particular implementation of this function value retrieval.
        /// </summary>
        /// <param name="inputValue">Function input value.</param>
        /// <returns>The resulting output value. It can have multiple values</returns>
        public double[] GetFunctionValue(double inputValue)
        {
            if (inputValue < m_domain_low[0])
            {
                inputValue = m_domain_low[0];
            }

            if (inputValue > m_domain_high[0])
            {
                inputValue = m_domain_high[0];
            }

            byte uniqueInputValue;
            if (m_domain_low[0] < m_domain_high[0])
            {
                uniqueInputValue = (byte)(255.0 * (inputValue - m_domain_low[0]) / (m_domain_high[0] - m_domain_low[0]));
            }
            else
            {
                uniqueInputValue = 0;
            }

            if (m_functionCache.ContainsKey(uniqueInputValue))
            {
                return m_functionCache[uniqueInputValue];
            }

            // Do the actual calculation
            double[] functionValues = GetFunctionValueSpecific(inputValue);

            for (int i = 0; i < m_outputCount; i++)
            {
                if (functionValues[i] < m_range_low[i])
                {
                    functionValues[i] = m_range_low[i];
                }

                if (functionValues[i] > m_range_high[i])
                {
                    functionValues[i] = m_range_high[i];
                }
            }

            m_functionCache.Add(uniqueInputValue, functionValues);

            return functionValues;
        }


        /// <summary>
        /// Clamps each input value to the function domain, then returns the cached or freshly calculated output values clamped to the function range.
        /// </summary>
        /// <param name="inputValues">Input color values.</param>
        /// <returns>The output color values.</returns>
        public double[] GetFunctionValue(double[] inputValues)
        {
            // doing range normalization
            for (int i = 0; i < m_inputCount; i++)
            {
                if (inputValues[i] < m_domain_low[i])
                    inputValues[i] = m_domain_low[i];

                if (inputValues[i] > m_domain_high[i])
                    inputValues[i] = m_domain_high[i];
            }

            int uniqueInputValue;
            StringBuilder InputValues = new StringBuilder();
            for (int i = 0; i < m_inputCount; i++)
            {

                if (m_domain_low[i] < m_domain_high[i])
                {
                    uniqueInputValue = (int)(255.0 * (inputValues[i] - m_domain_low[i]) / (m_domain_high[i] - m_domain_low[i]));
                }
                else
                {
                    uniqueInputValue = 0;
                }
                InputValues.Append(uniqueInputValue);
                InputValues.Append(';');
            }

            string hashKey = InputValues.ToString();
            if (m_functionCacheN.ContainsKey(hashKey))
            {
                return m_functionCacheN[hashKey];
            }

            // Do the actual calculation
            double[] functionValues = GetFunctionValueSpecific(inputValues);

            for (int i = 0; i < m_outputCount; i++)
            {
                if (functionValues[i] < m_range_low[i])
                {
                    functionValues[i] = m_range_low[i];
                }

                if (functionValues[i] > m_range_high[i])
                {
                    functionValues[i] = m_range_high[i];
                }
            }

            m_functionCacheN.Add(hashKey, functionValues);

            return functionValues;
        }

        /// <summary>
        /// Does the actual calculation of a certain function based on an input value. Each function type has its particular implementation of this function value retrieval.
        /// </summary>
        /// <param name="inputValue">Function input value.</param>
        /// <returns>The resulting output value. It can have multiple values</returns>
        protected virtual double[] GetFunctionValueSpecific(double inputValue)
        {
            double[] inputValues = new double[1];
            inputValues[0] = inputValue;

            return GetFunctionValueSpecific(inputValues);
        }

        /// <summary>
        /// Does the actual calculation of a certain function based on a series of input values.
        /// </summary>
        /// <param name="inputValues">Function input values.</param>
        /// <returns>The resulting output values.</returns>
        protected abstract double[] GetFunctionValueSpecific(double[] inputValues);
        #endregion
        #endregion
    }
}
