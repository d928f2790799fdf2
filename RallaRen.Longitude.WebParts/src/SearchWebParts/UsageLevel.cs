/*
 * Processor usage levels whose numbers, 1, 2 or 4, become the script's thread multiplier.
 */
namespace RallaRen.Longitude.WebParts.SearchWebParts
{
    public enum UsageLevel
    {
        Low = 1,
        Normal = 2,
        High = 4
    }
}
