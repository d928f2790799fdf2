namespace RallaRen.DocumentConversion.Output.Resources
{
    /// <summary>
    /// Names the namespace of the resources embedded beside it (GetTextFromXml.xslt), for
    /// GetManifestResourceStream(Type, string).
    /// </summary>
    internal sealed class ResourcesNamespaceLocator
    {
        private ResourcesNamespaceLocator()
        {
        }
    }
}
