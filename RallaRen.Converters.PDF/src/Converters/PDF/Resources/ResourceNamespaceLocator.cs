namespace RallaRen.Converters.PDF.Resources
{
	/// <summary>
	/// Dummy class to just mark the namespace so a simple reflection can be done to retrieve all the embedded resources specific to this assembly/converter.
	/// </summary>
	internal sealed class ResourceNamespaceLocator
	{
	}
}
