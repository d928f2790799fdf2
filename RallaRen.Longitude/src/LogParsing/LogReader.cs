/*
 * Opens the file the provider maps a date to for reading, sharing read-write access so writers can
 * keep it open.
 */
namespace RallaRen.Longitude.LogParsing
{
    using System;
    using System.IO;

  
    public class LogReader : StreamReader
    {
        public LogReader(DateTime date, ILogFilePathProvider pathProvider)
            :base(File.Open(pathProvider.GetLogFilePath(date),FileMode.Open,FileAccess.Read,FileShare.ReadWrite))       
        {
        
        }    
    }
}
