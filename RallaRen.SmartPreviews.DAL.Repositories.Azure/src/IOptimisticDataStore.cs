/*
 * Declares paired synchronous and asynchronous operations to read a named block's text, to attempt
 * a write that reports success as a bool, and to initialize the store.
 */
using System.Threading.Tasks;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    public interface IOptimisticDataStore
    {
        string GetData(string blockName);

        Task<string> GetDataAsync(string blockName);

        bool TryOptimisticWrite(string blockName, string data);

        Task<bool> TryOptimisticWriteAsync(string blockName, string data);

        Task<bool> InitAsync();

        bool Init();
    }
}
