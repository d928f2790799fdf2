/*
 * Describes one conversion request: an input given as a file path or as a URI, the format found
 * from its file name, and the settings scope to apply. Instances are built only through the static
 * factories; the path parts (full path, directory, name, extension) are worked out on each read
 * from the stored path. The format and scope can be changed after creation, while the input itself
 * cannot.
 */
using System;
using System.IO;

namespace RallaRen.DocumentConversion
{
	public class RequestParameters
	{
		private readonly string _inputFilePath;

		private readonly bool _isUri;

		private readonly Uri _inputUri;

		private InputFormat _inputFormat;

		private SettingsScope _settingsScope;

		/// <summary>
		/// Shared instance with no input: all its path properties return null and its format is
		/// Unknown.
		/// </summary>
		public static readonly RequestParameters Empty = new RequestParameters();

		private RequestParameters()
		{
			_isUri = false;
			_inputFilePath = string.Empty;
			_inputUri = null;
			_inputFormat = InputFormat.Unknown;
			// New requests start with the shared global scope until SetSettingsScope replaces it.
			_settingsScope = SettingsScope.Manager.GlobalSettings;
		}

		private RequestParameters(string input)
		{
			_isUri = false;
			_inputFilePath = input;
			_inputUri = null;
			// InputFileName reads _inputFilePath, so that field has to be assigned before this
			// line.
			_inputFormat = InputFormatProvider.FromFileName(InputFileName);
			_settingsScope = SettingsScope.Manager.GlobalSettings;
		}

		private RequestParameters(Uri input)
		{
			_isUri = true;
			_inputUri = input;
			// The local path is kept as well, so the path-based properties also work for URI
			// input.
			_inputFilePath = _inputUri.LocalPath;
			_inputFormat = InputFormatProvider.FromFileName(InputFileName);
			_settingsScope = SettingsScope.Manager.GlobalSettings;
		}

		public static RequestParameters FromBaseUriAndFileName(Uri @base, string name)
		{
			if (@base == null)
			{
				// A null base gives a request with no input, the same state as Empty but a
				// separate instance.
				return new RequestParameters();
			}
			return new RequestParameters(Path.Combine(@base.LocalPath, name));
		}

		public static RequestParameters FromBasePathAndFileName(string path, string name)
		{
			return new RequestParameters(Path.Combine(path, name));
		}

		public static RequestParameters FromInputAndExtension(string input, string extension)
		{
			return new RequestParameters(Path.Combine(Path.GetFileNameWithoutExtension(input), extension));
		}

		public static RequestParameters FromPath(string fullPath)
		{
			return new RequestParameters(fullPath);
		}

		public static RequestParameters FromUri(Uri uri)
		{
			return new RequestParameters(uri);
		}

		public Uri BaseUri
		{
			get
			{
				if (_isUri)
				{
					// Resolving "." keeps the scheme and host and ends the URI form with a
					// separator, as the path form below does.
					return new Uri(_inputUri, ".");
				}
				// For Empty the directory is null, so BaseUri is null too.
				string directoryName = DirectoryName;
				if (directoryName == null)
				{
					return null;
				}
				// The trailing backslash makes the Uri name a directory, so relative names
				// resolved against it land inside that folder rather than beside it.
				if (!directoryName.EndsWith("\\"))
				{
					directoryName += "\\";
				}
				return new Uri(directoryName);
			}
		}

		public string InputFileName
		{
			get
			{
				return FileName;
			}
		}

		public string FullPath
		{
			get
			{
				// URI input returns the URI's local path as is, without Path.GetFullPath.
				if (_isUri)
				{
					return _inputUri.LocalPath;
				}
				if (!string.IsNullOrEmpty(_inputFilePath))
				{
					return Path.GetFullPath(_inputFilePath);
				}
				return null;
			}
		}

		public string DirectoryName
		{
			get
			{
				if (!string.IsNullOrEmpty(_inputFilePath))
				{
					// Each part is taken from FullPath, so a relative input path is first resolved
					// against the current directory.
					return Path.GetDirectoryName(FullPath);
				}
				return null;
			}
		}

		public string FileName
		{
			get
			{
				if (!string.IsNullOrEmpty(_inputFilePath))
				{
					return Path.GetFileName(FullPath);
				}
				return null;
			}
		}

		public string Extension
		{
			get
			{
				if (!string.IsNullOrEmpty(_inputFilePath))
				{
					return Path.GetExtension(FullPath);
				}
				return null;
			}
		}

		public string FileNameWithoutExtension
		{
			get
			{
				if (!string.IsNullOrEmpty(_inputFilePath))
				{
					return Path.GetFileNameWithoutExtension(FullPath);
				}
				return null;
			}
		}

		public InputFormat InputFormat
		{
			get { return _inputFormat; }
		}

		public SettingsScope SettingsScope
		{
			get { return _settingsScope; }
		}

		public void SetInputFormat(string name)
		{
			_inputFormat = InputFormatProvider.FromFileName(name);
		}

		public void SetInputFormat(InputFormat ifmt)
		{
			// Formats outside IsConvertible, such as Unknown or DontCare, are ignored and the
			// previous format stays.
			if (InputFormatProvider.IsConvertible(ifmt))
			{
				_inputFormat = ifmt;
			}
		}

		public void SetSettingsScope(SettingsScope ss)
		{
			// The request keeps the object returned by ShallowClone, not the passed-in scope
			// itself.
			_settingsScope = ss.ShallowClone();
		}
	}
}
