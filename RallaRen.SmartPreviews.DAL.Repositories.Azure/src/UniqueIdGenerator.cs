/*
 * Gives out increasing ids per scope name, with a separate in-memory state for each scope. NextId
 * hands out ids from the scope's current batch while holding that scope's lock. When the batch is
 * used up, ReserveBatch claims a new range from the store and retries until MaxWriteAttempts is
 * reached. The store is initialised in the constructor, before any NextId call.
 */
using System.Collections.Generic;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    /// <summary>
    /// Hands out ids per scope from batches reserved in the data store: the store holds the next
    /// free id of each scope, and a batch is taken by writing that value plus BatchSize back, which
    /// fails when another process wrote first.
    /// </summary>
    public class UniqueIdGenerator : IUniqueIdGenerator
    {
        private readonly IOptimisticDataStore _optimisticDataStore;
        private readonly IDictionary<string, ScopeState> _states = new Dictionary<string, ScopeState>();
        private readonly object _statesLock = new object();

        public UniqueIdGenerator(IOptimisticDataStore optimisticDataStore)
            : this(optimisticDataStore, new AutoNumberOptions())
        {
        }

        public UniqueIdGenerator(IOptimisticDataStore optimisticDataStore, AutoNumberOptions options)
        {
            _optimisticDataStore = optimisticDataStore;
            BatchSize = options.BatchSize;
            MaxWriteAttempts = options.MaxWriteAttempts;
            _optimisticDataStore.Init();
        }

        public int BatchSize { get; set; }

        public int MaxWriteAttempts { get; set; }

        public long NextId(string scopeName)
        {
            // The lookup-or-create of the scope state is given _statesLock, so all scopes share
            // it. Id handout below locks only this scope.
            var state = _states.GetValue(scopeName, _statesLock, () => new ScopeState());

            lock (state.IdGenerationLock)
            {
                // The last id given out equals the top of the batch, so the batch is used up.
                if (state.LastId == state.HighestIdAvailableInBatch)
                {
                    ReserveBatch(scopeName, state);
                }

                return ++state.LastId;
            }
        }

        private void ReserveBatch(string scopeName, ScopeState state)
        {
            for (var attempt = 0; attempt < MaxWriteAttempts; attempt++)
            {
                string data = _optimisticDataStore.GetData(scopeName);
                if (!long.TryParse(data, out long nextFreeId) || nextFreeId < 1)
                {
                    throw new UniqueIdGenerationException($"The id seed stored for scope '{scopeName}' is not valid: '{data}'.");
                }

                // Example: stored seed 101 with BatchSize 100 gives ids 101 to 200, and "201" is
                // written back as the next seed.
                long highestId = nextFreeId + BatchSize - 1;
                if (_optimisticDataStore.TryOptimisticWrite(scopeName, (highestId + 1).ToString()))
                {
                    // LastId is set one below the seed, so the ++ in NextId returns the seed
                    // itself first.
                    state.LastId = nextFreeId - 1;
                    state.HighestIdAvailableInBatch = highestId;
                    return;
                }
            }

            // With MaxWriteAttempts at 0 or less the loop never runs, and this throws at once.
            throw new UniqueIdGenerationException($"Failed to reserve ids for scope '{scopeName}' after {MaxWriteAttempts} attempts.");
        }
    }
}
