namespace RallaRen.Longitude.WebParts.WebPartUtils
{
	using System;
	using System.Reflection;
	using System.IO;
public class AssemblyUtils
{
    /// <summary>
    /// Returns the assembly title if it is set and not empty, otherwise the file name of the
    /// assembly; any exception gives a fixed message instead.
    /// </summary>
    public static string GetExecutingAssemblyVersion()
    {
        try
        {
                // Get Product version information
                object[] customAttributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (customAttributes.Length > 0)
                {
                        AssemblyTitleAttribute attribute = (AssemblyTitleAttribute)customAttributes[0];
                        if (attribute.Title != "")
                        {
                                return attribute.Title;
                        }
                }

                //this is a fallback mechanism for the case where the attribute version is not set.
                //The filename is assumed to be in the format: <dllname>_<version>.dll 
                return Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
        }
        catch (Exception)
        {
            return "Error reading product version.";
        }
    }
}
}
