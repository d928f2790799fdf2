/*
 * Starts the converter by creating a ConsoleApplication and running it, with the entry thread in a
 * multithreaded apartment.
 */
using System;
using System.Xml.XPath;
using RallaRen.DocumentConversion;
using ICSharpCode.SharpZipLib.Zip;
using RallaRen.DocumentConversion.InMemoryOutput;
using xapZipFile = RallaRen.DocumentConversion.InMemoryOutput.Document;
using RallaRen.Thumbnails.WPFRenderer; 

namespace DocumentConverter
{
    class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            var consoleApplication = new ConsoleApplication();

            consoleApplication.Run();
        }
    }
}
