// Stand-in for Microsoft.SharePoint.Client lists, folders and files (CSOM): client-side handles whose changes
// and values would travel on ClientContext.ExecuteQuery, which refuses here (no server).
namespace Microsoft.SharePoint.Client
{
    public class ListCollection
    {
        public List GetByTitle(string title) { return new List(); }
    }

    public class List
    {
        public Folder RootFolder { get; } = new Folder();
    }

    public class Folder
    {
        public FolderCollection Folders { get; } = new FolderCollection();
        public FileCollection Files { get; } = new FileCollection();
    }

    public class FolderCollection
    {
        public Folder Add(string url) { return new Folder(); }
    }

    public class FileCollection
    {
        public File Add(FileCreationInformation parameters) { return new File(); }
    }

    public class FileCreationInformation
    {
        public byte[] Content { get; set; }
        public string Url { get; set; }
        public bool Overwrite { get; set; }
    }

    public enum CheckOutType { None }

    public enum CheckinType { MajorCheckIn }

    public class File
    {
        public bool Exists { get; set; }
        public CheckOutType CheckOutType { get; set; }

        /// <summary>Queued until the context executes.</summary>
        public void CheckOut() { }

        public void CheckIn(string comment, CheckinType checkInType) { }
    }
}
