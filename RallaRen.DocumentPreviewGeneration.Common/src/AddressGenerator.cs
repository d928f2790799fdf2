/*
 * Builds a named-pipe WCF endpoint address that is unique for each process id.
 */
namespace RallaRen.DocumentPreviewGeneration.Common
{
    public static class AddressGenerator
    {
        private static readonly string AddressBase = "net.pipe://localhost/PreviewGeneratorService";

        public static string Generate(int processId)
        {
            // There is no separator, so process id 42 yields PreviewGeneratorService42.
            return AddressBase + processId.ToString();
        }
    }
}
