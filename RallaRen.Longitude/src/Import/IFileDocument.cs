using System;
using System.IO; 

namespace RallaRen.Longitude.Import
{
	/// <summary>
	/// A file waiting to be imported, identified by DocumentIdentifier.
	/// </summary>
	public interface IFileDocument
	{		
		string ContentSource {get;set;}
		string ContentType { get; set; } 
		string ContentClass { get; set; }

        void Delete();

		string Directory { get;}		

		string DisplayName { get;}

		Guid DocumentIdentifier { get;}

		string DocumentUrl { get ; set; }

		void EnsureFileIsNotEmpty();

		string FileName { get; set ;}

		string FilePath { get; }

        DateTime LastModifiedDateTime { get; set; }

		byte[] MD5Hash { get; }

        string Move(string targetDirectory);
		
		void Transfer(string targetDirectory); 

		string OriginalExtension { get; }

		void Save();

		int SessionID {get;}	

        void PreComputeMD5Hash(); 
        
        /// <summary>
        /// Get the content from Texis and return it as a string.
        /// Works only on the texis file documents
        /// </summary>
        string GetContentAsAString();
        

        long FileSize { get; }


        /// <summary>
        /// Null means not yet determined.
        /// </summary>
        bool? HasAttachments{get; set;}
        bool? BeOCRed { get; set; }
	}
}
