/*
 * Represents one folder of the archive tree: its archive-relative path name, the files stored
 * directly in it and its child folders. ZipDocument creates the nodes while reading entries and
 * links each into its parent's Folders list, then walks the tree to list and convert the files.
 */
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;

namespace RallaRen
{
    class ZipFolder
    {
        private string m_name;
        private List<ZipFile> m_files;
        private List<ZipFolder> m_folders;

        public string Name { get { return m_name; } }
        /// <summary>
        /// Prefixes a slash, so the root's empty name shows as "/" and "docs" as "/docs".
        /// </summary>
        public string DisplayName { get { return "/" + m_name; } }
        public List<ZipFile> Files {

            get { return m_files; }
            set { m_files = value; }

            }

        public List<ZipFolder> Folders
        {

            get { return m_folders; }
            set { m_folders = value; }

        }

        public ZipFile this[int index]
        {
            get
            {
                return m_files[index];
            }
        }
        public int FilesCount
        {
            get { return m_files.Count; }
        }
        /// <summary>
        /// Sums the uncompressed sizes of this folder's files and, recursively, of all its
        /// subfolders; an empty folder gives 0.
        /// </summary>
        public long FilesSize
        {
            get
            {
                long size = 0;
                foreach(ZipFile f in m_files)
                {
                    size += f.Size;
                }
                foreach(ZipFolder folder in m_folders)
                {
                    size += folder.FilesSize;
                }
                return size;
            }
        }

        /// <summary>
        /// Uses the same recursion as FilesSize, over compressed sizes instead.
        /// </summary>
        public long FilesCompressedSize
        {
            get
            {
                long size = 0;
                foreach (ZipFile f in m_files)
                {
                    size += f.CompressedSize;
                }
                foreach (ZipFolder folder in m_folders)
                {
                    size += folder.FilesCompressedSize;
                }
                return size;
            }
        }

        public ZipFolder(string name)
        {
            m_name = name;
            m_files = new List<ZipFile>();
            m_folders = new List<ZipFolder>();
        }



        public void Add(ZipFile file)
        {
            m_files.Add(file);
        }

        public void Add(ZipFolder folder)
        {
            m_folders.Add(folder);
        }
    }
}
