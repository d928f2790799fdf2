// Stands in for the CodeProject FastDirectoryEnumerator library (not served by any registry):
// the members its callers in RallaRen.FastProxyService, RallaRen.Longitude and RallaRen.Longitude.MonitoringService use, over Directory.EnumerateFiles and FileInfo.
using System;
using System.Collections.Generic;
using System.IO;

namespace CodeProject
{
	/// <summary>Name, full path and size of one file found by FastDirectoryEnumerator.</summary>
	public class FileData
	{
		public readonly string Name;
		public readonly string Path;
		public readonly long Size;

		internal FileData(FileInfo info)
		{
			Name = info.Name;
			Path = info.FullName;
			Size = info.Length;
		}
	}

	public static class FastDirectoryEnumerator
	{
		public static IEnumerable<FileData> EnumerateFiles(string path)
		{
			return EnumerateFiles(path, "*");
		}

		public static IEnumerable<FileData> EnumerateFiles(string path, string searchPattern)
		{
			return EnumerateFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
		}

		public static IEnumerable<FileData> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
		{
			foreach (string file in Directory.EnumerateFiles(path, searchPattern, searchOption))
			{
				yield return new FileData(new FileInfo(file));
			}
		}
	}
}
