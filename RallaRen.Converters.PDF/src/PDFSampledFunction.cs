/*
 * Evaluates a PDF sampled (type 0) function. The constructor reads Size, BitsPerSample, Encode and
 * Decode, decompresses the stream and turns the packed samples into a flat table of
 * already-decoded doubles. Evaluation maps each input through its Domain and Encode ranges to a
 * table index, clips and rounds it, and returns the OutputCount values stored there. Domain,
 * Range, InputCount and OutputCount come from the PDFFunction base. ParseSamples must run after
 * ExtractPropertiesType0, because it uses m_size, m_bitsPerSample and the decode arrays.
 */
using System;
using System.Linq;

namespace RallaRen
{
    internal class PDFSampledFunction : PDFFunction
    {
        int[] m_size;
        int m_bitsPerSample;
        //the Domain and Range arrays are kept in PDFFunction


        double[] m_encodeFrom;   //the array for each input
        double[] m_encodeTo;     //the array for each input

        double[] m_decodeFrom; //the array for each output
        double[] m_decodeTo;   //the array for each output

        double[] m_samples;

        public PDFSampledFunction(DictionaryObject functionDictionary, PDFDocument pdfDocument, StreamObject functionObject)
            : base(functionDictionary, pdfDocument)
        {
            ExtractPropertiesType0(functionDictionary, pdfDocument);
            
            byte[] samplesArray = PDFDecompressor.DecompressObject(functionObject, pdfDocument.GetStreamLength(functionObject));
             
            ParseSamples (samplesArray);


            return;
        }
        
                
        void ExtractPropertiesType0(DictionaryObject functionDictionary, PDFDocument pdfDocument)
        {
            //domain and range are already read in PDFFunction
                      ArrayObject sizeArray = pdfDocument.GetPdfObject(functionDictionary.GetValue("Size")) as ArrayObject;
            // Each input gets one grid dimension. A size below 1 is rejected because index
            // clipping uses m_size[i] - 1 as its upper bound.
            m_size = new int[InputCount];
            for (int i = 0; i < InputCount; i++)
            {
                m_size[i] = (int)(((NumericObject)sizeArray[i]).Val);
                if (m_size[i] < 1)
                    throw new CorruptedDataException("Size parameter from functiontype0", new Exception("Invalid Size parameter from functiontype0"));
            }

            NumericObject bitsPerSampleObj = pdfDocument.GetPdfObject(functionDictionary.GetValue("BitsPerSample")) as NumericObject;
            m_bitsPerSample = (int)bitsPerSampleObj.Val;
            if (m_bitsPerSample < 1 || m_bitsPerSample > 32)
                throw new CorruptedDataException("BitsPerSample parameter from functiontype0", new Exception("Invalid BitsPerSample parameter from functiontype0"));
             
                               // Without an Encode array, each input maps onto its whole index
                               // range 0..Size-1; for example, Size 10 gives 0..9.
                               m_encodeFrom = new double[InputCount];
            m_encodeTo = new double[InputCount];
            ArrayObject encodeObj = pdfDocument.GetPdfObject(functionDictionary.GetValue("Encode")) as ArrayObject;
            if (encodeObj != null)
            {
                for (int i = 0; i < InputCount; i++)
                {
                    m_encodeFrom[i] = ((NumericObject)encodeObj[2 * i]).Val;
                    m_encodeTo[i] = ((NumericObject)encodeObj[2 * i + 1]).Val;
                }
            }
            else
            {
                for (int i = 0; i < InputCount; i++)
                {
                    m_encodeFrom[i] = 0;
                    m_encodeTo[i] = m_size[i] - 1;
                }
            }

             
                    m_decodeFrom = new double[OutputCount];
            m_decodeTo = new double[OutputCount];
            ArrayObject decodeObj = pdfDocument.GetPdfObject(functionDictionary.GetValue("Decode")) as ArrayObject;
            if (decodeObj != null)
            {
                for (int i = 0; i < OutputCount; i++)
                {
                    m_decodeFrom[i] = ((NumericObject)decodeObj[2 * i]).Val;
                    m_decodeTo[i] = ((NumericObject)decodeObj[2 * i + 1]).Val;
                }
            }
            else
            {
                for (int i = 0; i < OutputCount; i++)
                {
                    // Without a Decode array, decoded samples span the function's Range for that
                    // output.
                    m_decodeFrom[i] = RangeLow[i];
                    m_decodeTo[i] = RangeHigh[i];
                }
            }

             
                  
        }

        void ParseSamples(byte[] samplesArray)
        {
            // The table size is checked against the data before allocating. For example, 10 bytes
            // at 4 bits hold 20 samples, so Size [3,3] with 2 outputs (18 samples) passes. The
            // check inside the loop stops as soon as the running product exceeds the data or
            // int.MaxValue, which also keeps the int cast below in range.
            long availableSamples = (long)samplesArray.Length * 8 / m_bitsPerSample;
            long totalCount = OutputCount;
            for (int i = 0; i < InputCount; i++)
            {
                totalCount *= m_size[i];
                if (totalCount > availableSamples || totalCount > int.MaxValue)
                    throw new CorruptedDataException("Samples from functiontype0", new Exception("Sample table does not match the Size parameter of functiontype0"));
            }
            int samplesTotalCount = (int)totalCount;
            m_samples = new double[samplesTotalCount];


            // Byte-aligned widths are read directly as big-endian unsigned values; for example,
            // 16-bit bytes 0x01, 0x02 give 258.
            if (m_bitsPerSample == 8)
            {
                for (int i = 0; i < samplesTotalCount; i++)
                {
                    m_samples[i] = samplesArray[i];
                }
            }
            else if (m_bitsPerSample == 16)
            {
                for (int i = 0; i < samplesTotalCount; i++)
                {
                    m_samples[i] = (samplesArray[2 * i] << 8) | samplesArray[2 * i + 1];
                }
            }
            else if (m_bitsPerSample == 24)
            {
                for (int i = 0; i < samplesTotalCount; i++)
                {
                    m_samples[i] = (uint)((samplesArray[3 * i] << 16) | (samplesArray[3 * i + 1] << 8) | samplesArray[3 * i + 2]);
                }
            }
            else if (m_bitsPerSample == 32)
            {
                for (int i = 0; i < samplesTotalCount; i++)
                {
                    m_samples[i] = (uint)((samplesArray[4 * i] << 24) | (samplesArray[4 * i + 1] << 16) | (samplesArray[4 * i + 2] << 8) | (samplesArray[4 * i + 3]));
                }
            }
            else // m_bitsPerSample is in  [ 1, 2, 4, 12 ]
            {
                // Other widths are read bit by bit, most significant bit first. Here k is the
                // absolute bit index, k >> 3 is its byte and 7 - (k & 7) is its position in that
                // byte, so with 4 bits, sample 1 is the low nibble of byte 0.
                for (int i = 0; i < samplesTotalCount; i++)
                {
                    uint b = 0;
                    for (int j = 0; j < m_bitsPerSample; j++)
                    {
                        int k = i * m_bitsPerSample + j;
                        b = (b << 1) | (uint)((samplesArray[k >> 3] >> (7 - (k & 7))) & 1);
                    }
                    m_samples[i] = b;

                }
            }

            // Each raw value is scaled to 0..1 by the largest value its width can hold, then
            // mapped linearly onto its output's Decode pair. That pair is chosen by i %
            // OutputCount because outputs are interleaved per grid point. For example, with 8 bits
            // and Decode [0,1], 255 becomes 1.0 and 51 becomes 0.2.
            double maxSampleVal = Math.Pow(2, m_bitsPerSample) - 1;
            for (int i = 0; i < samplesTotalCount; i++)
            {
                m_samples[i] /= maxSampleVal;

                int j = i % OutputCount;
                double sampleMin = 0;
                double decodeMin = m_decodeFrom[j];
                double sampleMax = 1;
                double decodeMax = m_decodeTo[j];
                double sample = m_samples[i];

                double value = decodeMin + (decodeMax - decodeMin) * ((sample - sampleMin) / (sampleMax - sampleMin));
                m_samples[i] = value;



            }
        }


        /*
         * The inputs are encoded and clipped to the sample table,
         * then the nearest sample is used (no interpolation is performed)
         */
        protected override double[] GetFunctionValueSpecific(double[] inputValues)
        {

            int[] index = new int[InputCount];
            for (int i = 0; i < InputCount; i++)
            {
                double xmin = DomainLow[i];
                double ymin = m_encodeFrom[i];
                double xmax = DomainHigh[i];
                double ymax = m_encodeTo[i];
                double x = inputValues[i];
                // Maps x from the Domain onto the Encode range; for example, Domain [0,1], Encode
                // [0,9] and x 0.5 give 4.5. The result is then clipped to 0..Size-1, and
                // Math.Round's default to-even rounding turns 4.5 into 4.
                double y = ymin + (ymax - ymin) * ((x - xmin) / (xmax - xmin));
                y = Math.Min(Math.Max(y, 0), m_size[i] - 1);  //clipping 

                y = Math.Round(y);

                index[i] = (int)y;
            }

            double[] outputValues = new double[OutputCount];

            // The first input varies fastest: the offset is index[0]*OutputCount +
            // index[1]*OutputCount*Size[0] + and so on. For example, Size [2,3] with 2 outputs and
            // index [1,2] gives 2 + 8 = 10, so the outputs are m_samples[10] and m_samples[11].
            int j = 0;
            int multPower = OutputCount;
            for (int i = 0; i < InputCount; i++)
            {
                j += index[i] * multPower;
                multPower *= m_size[i];
            }
            
            for (int i = 0; i < OutputCount; i++)
            {
                outputValues[i] = m_samples[j + i];
            }
             
            return outputValues;
        }

        private enum InterpolationOrder
        {
            Linear = 1,
            Cubic = 3,
        };
      
    }
}
