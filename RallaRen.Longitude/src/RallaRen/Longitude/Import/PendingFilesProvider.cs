/*
 * Lists the files waiting in an import folder, and on the way deletes any file that
 * BaseFileDocument.IsFileToProcess rejects, logging each deletion or failure through the supplied
 * trace switch. The remaining paths come back ordered by file name.
 */
#region Using directives

using System;
using System.IO;
using System.Collections;
using CodeProject;
using System.Diagnostics;

#endregion

namespace RallaRen.Longitude.Import
{
    public class PendingFilesProvider : IPendingFilesProvider
    {
        private readonly TraceSwitch m_ImportApplicationSwitch;
        
        public PendingFilesProvider(TraceSwitch importApplicationSwitch)
        {            
            this.m_ImportApplicationSwitch = importApplicationSwitch;
        }

        #region IPendingFilesProvider Members

        public string[] LoadPendingFiles(string folderPath)
        {           
            // A missing folder is an error for the caller rather than an empty result.
            if (!(new DirectoryInfo(folderPath).Exists)) throw new DirectoryNotFoundException(folderPath + " cannot be found");
                        
            int numberOfFilesDeleted = 0;
            // Keyed by file name, so the returned paths are in name order; Add throws if the same
            // name turns up twice.
            SortedList files = new SortedList();            
          
            foreach (FileData file in FastDirectoryEnumerator.EnumerateFiles(folderPath))
            {
                // The existence check skips a file that vanished after enumeration. A rejected
                // file is never returned, whether its deletion succeeds or fails.
                if (System.IO.File.Exists(file.Path) && !BaseFileDocument.IsFileToProcess(file.Name))
                {
                    try
                    {
                        System.IO.File.Delete(file.Path);
                        numberOfFilesDeleted++;
                        LogHelper.WriteInfo(string.Format("File {0} deleted", file.Name), "Incorrect file name format", m_ImportApplicationSwitch);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteError("Failed to delete file " + file.Name, ex.Message + " " + ex.StackTrace, m_ImportApplicationSwitch);
                        continue;
                    }
                }
                // Only add files to files that have an extension. Extension-less files can't be converted documents
                if (0 <= file.Path.LastIndexOf('.'))
                {                    
                    files.Add(file.Name, file.Path);
                }
            }

            // The warning is written only when at least one file was deleted.
            if (0 < numberOfFilesDeleted) LogHelper.WriteWarning(numberOfFilesDeleted.ToString() + " files deleted", m_ImportApplicationSwitch);

            LogHelper.WriteVerbose(files.Count.ToString() + " files found in " + folderPath, m_ImportApplicationSwitch);
            
            string[] filesArray = new string[files.Count];
            // Copies the values, which are the full paths, in key order.
            files.Values.CopyTo(filesArray, 0);

            return filesArray;
        }
        #endregion        
    }
}
