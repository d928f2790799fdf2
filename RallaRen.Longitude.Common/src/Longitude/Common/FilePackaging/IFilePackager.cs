/*
 * Collects named stream entries and returns them combined as one package stream.
 */
namespace RallaRen.Longitude.Common.FilePackaging
{
	using System.IO;

	public  interface IFilePackager
	{
		void AddEntry(string entryName,Stream entryBody) ;

		Stream GetPackage();
	}
}
