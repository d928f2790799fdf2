using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace RallaRen.Preprocessing.Utils
{
	internal static class PreprocessingExtensions
	{
		/// <summary>
		/// Terminates running application
		/// </summary>
		/// <param name="processName">Application proc name</param>
		public static void CloseProcesses(string processName)
		{
			// Matches by process name without the extension; when nothing is running the array is
			// empty and the loop does nothing.
			var procs = Process.GetProcessesByName(processName);
			foreach (var proc in procs)
			{
				// CloseMainWindow only asks the application to close; Close then releases this
				// handle without waiting for the process to exit.
				proc.CloseMainWindow();
				proc.Close();
			}
		}

		/// <summary>
		/// Sequential file copy operation.
		/// </summary>
		/// <param name="sourceStream">Source file stream</param>
		/// <param name="destinationStream">Destination memory stream</param>
		public static void CopyFileStreamToMemoryStream(FileStream sourceStream, MemoryStream destinationStream)
		{
			const int COPY_CHUNCK = 0x10000;

			// Copies from the source's current position in 64 KB chunks (0x10000 = 65536 bytes).
			sourceStream.CopyTo(destinationStream, COPY_CHUNCK);
			// Rewound so the caller reads the copy from the start.
			destinationStream.Seek(0, SeekOrigin.Begin);
		}

		/// <summary>
		/// Creates a representation of a given method signature
		/// </summary>
		/// <param name="mi">Method info object</param>
		/// <returns>Signature</returns>
		public static string GetMethodSignature(this MethodInfo mi)
		{
			var result = new StringBuilder(mi.Name);
			var paramInfo = mi.GetParameters();
			if (paramInfo.Length > 0)
			{
				result.Append("(");
				// Every parameter but the last gets a trailing separator, giving for example
				// "Save(String, Int32)"; a method without parameters yields only its name, with no
				// parentheses.
				for (var i = 0; i < paramInfo.Length - 1; i++)
				{
					result.AppendFormat("{0}, ", paramInfo[i].ParameterType.Name);
				}
				result.Append(paramInfo.Last().ParameterType.Name);
				result.Append(")");
			}
			return result.ToString();
		}

		/// <summary>
		/// Finds the first applicable Method Info object which matches a given signature
		/// </summary>
		/// <param name="type"></param>
		/// <param name="methodSignature"></param>
		/// <returns></returns>
		public static MethodInfo FindMethodWithSignature(Type type, string methodSignature)
		{
			// Signatures use short type names, so overloads that differ only by namespace cannot
			// be told apart and the first one found is returned.
			return type.GetMethods().FirstOrDefault(mi => GetMethodSignature(mi) == methodSignature);
		}

		/// <summary>
		/// Retrieves an Enum member at runtime.
		/// </summary>
		/// <param name="type">Any type in the referenced assembly</param>
		/// <param name="enumFullName">Enum type fully qualified name</param>
		/// <param name="enumValueName">Enum value name</param>
		/// <returns>The enum value</returns>
		public static object GetAssemblyEnumValue(Type type, string enumFullName, string enumValueName)
		{
			// Searched only in the assembly of the given type; if the enum is not found this is
			// null and Enum.GetValues throws.
			var enumType = type.Assembly.GetType(enumFullName);
			IEnumerator enumValues = Enum.GetValues(enumType).GetEnumerator();
			while (enumValues.MoveNext())
			{
				// The name comparison is case-sensitive; when no member matches, the method
				// returns null.
				if (Enum.GetName(enumType, enumValues.Current) != enumValueName)
				{
					continue;
				}
				return enumValues.Current;
			}
			return null;
		}
	}
}
