/*
 * Simulates converter crashes. BoomConverter passes the input to BoomToFlowDocument, which reads
 * the first line as a command and either exhausts memory, recurses without end or throws. Caught
 * exceptions are rewrapped as UnexpectedErrorException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentConversion;
using RallaRen;

namespace RallaRen.Converters
{
    public static class BoomConverterInfo
    {
        /// <summary>
        /// Exposes the internal converter's Type to code outside the assembly.
        /// </summary>
        public static readonly Type Type = typeof(BoomConverter);
    }

    internal class BoomConverter : Converter
    {
        public override Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {
            Stream IntermediateStream = new MemoryStream();

            BoomToFlowDocument.ConvertToFlowDocument(inStm, IntermediateStream);

            // Rewinds the intermediate stream so the flow processor reads from its start, not from
            // where the write ended.
            IntermediateStream.Seek(0, SeekOrigin.Begin);

            return new FlowDocumentProcessor().Convert2FixedDocument(IntermediateStream, FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing);
        }
    }
}

namespace RallaRen
{
    public class BoomToFlowDocument
    {
        private static Stack<string> la = new Stack<string>();

        private static void RecursiveMethod()
        {
            // With no base case, each call adds a frame until the stack is exhausted.
            RecursiveMethod();      // Boom!
        }

        public static void ConvertToFlowDocument(Stream inStm, Stream outStm)
        {
            try
            {
                StreamReader sr = new StreamReader(inStm);
                string command = string.Empty;

                // Only the first line is read. An empty stream gives null, which matches neither
                // command.
                command = sr.ReadLine();

                if (command == "OutOfMemory")
                {
                    int iterations = int.MaxValue;

                    Stack<string> s = new Stack<string>();

                    for (int i = 0; i < iterations; i++)
                    {
                        // Each string stays reachable on the stack, so memory grows until
                        // allocation fails.
                        string l = new string('a', 250000000);

                        s.Push(l);
                    }
                }
                else if (command == "StackOverflow")
                {
                    RecursiveMethod();
                }

                throw new Exception("Nothing happened. Pass in a text document with the first line reading 'OutOfMemory' or 'StackOverflow' to simulate a crash.");
            }
            catch (System.Exception e)
            {
                // Wraps each caught exception, including an OutOfMemoryException from the loop.
                throw new UnexpectedErrorException("Boom processing", e);
            }
        }
    }
}
