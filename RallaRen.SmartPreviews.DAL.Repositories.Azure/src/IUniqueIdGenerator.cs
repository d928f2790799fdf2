/*
 * Hands out long ids per named scope, with a settable batch size and write-attempt limit.
 */
namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public interface IUniqueIdGenerator
    {
        int BatchSize { get; set; }
        int MaxWriteAttempts { get; set; }
        long NextId(string scopeName);
    }
}
