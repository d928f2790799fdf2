/*
 * Counts the files still waiting in a set of transfer folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeProject;
using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.Administration
{
    /// <summary>
    /// provides the number of files in "pending" transfer folders 
    /// </summary>
    public class PendingTransferFilesCounter : PendingFilesCounter    
    {
        private readonly List<string> m_TransferFolders;

        public PendingTransferFilesCounter(List<string> transferFolderPaths)
        {
            this.m_TransferFolders = transferFolderPaths;
            
        }

        public override int GetNumberOfPendingFiles()
        {
           // Each folder is scanned with all its subdirectories, and files named exactly "Lock"
           // are not counted, so two folders holding 3 and 2 files plus one Lock file give 5. An
           // empty folder list gives 0.
           return m_TransferFolders.Sum(path => FastDirectoryEnumerator.EnumerateFiles(path, "*", SearchOption.AllDirectories).Count(file => file.Name != "Lock"));
        }                
    }
}
