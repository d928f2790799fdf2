/*
 * Lists files in the import temporary directory whose extension matches Extension, using a
 * lowercased "*.ext" pattern, in the reverse of the order Directory.GetFiles returns them.
 */
using System.IO;
using System.Linq;
using RallaRen.Longitude.Administration;


namespace RallaRen.Longitude.PreviewChecker.BLL.DataProviders
{
    class TempDirectoryLogProvider : ILogProvider
    {
        public string Extension { get; set; }

        public string[] GetLogFiles()
        {
            return
                Directory.GetFiles(ServerSettings.Current.ImportProcess.ImportTemporaryDirectory, string.Format("*.{0}", Extension).ToLower()).Reverse().ToArray
                    (); 
        }
    }
}
