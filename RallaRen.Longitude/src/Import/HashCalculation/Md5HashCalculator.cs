/*
 * Computes MD5 hashes for an array of documents in parallel. ComputeHashes splits the array into
 * contiguous index ranges, one per worker, and queues each range on the thread pool. Each worker
 * calls PreComputeMD5Hash on every document in its range and then signals its own
 * ManualResetEvent. ComputeHashes blocks until all the events are set. The hashes are kept by the
 * documents themselves, so nothing is returned, and ToHexString is a separate helper for
 * formatting hash bytes.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RallaRen.Longitude.Import.HashCalculation
{
    public class Md5HashCalculator
    {
        private readonly int m_ThreadsToSpawn;
        /// <summary>
        /// Holds one event per worker; the array is sized once in the constructor and refilled on
        /// every ComputeHashes call.
        /// </summary>
        private readonly ManualResetEvent[] m_ComputationCompleted;
        private readonly TraceSwitch m_TraceSwitch = new TraceSwitch("Md5HashCalculator", "Messages from Md5HashCalculator");
        
        public Md5HashCalculator(int threadsToSpawn)
        {
            m_ThreadsToSpawn = threadsToSpawn;
            // Values below 1 are raised to 1, so there is always at least one worker and one event
            // slot.
            if (m_ThreadsToSpawn < 1)
            {
                m_ThreadsToSpawn = 1;
            }
            m_ComputationCompleted = new ManualResetEvent[m_ThreadsToSpawn];
        }

        public void ComputeHashes(IFileDocument[] documents)
        {
            LogHelper.WriteVerbose(string.Format("Starting computing MD5 hashes of {0} documents with {1} threads", documents.Length, m_ThreadsToSpawn), m_TraceSwitch);

            int fileCount = documents.Length;
            // The +1 lets the chunks cover the remainder: 10 documents on 3 threads gives size 4
            // and ranges [0,4), [4,8), [8,10). With fewer documents than threads the later ranges
            // are empty, e.g. 2 documents on 4 threads gives [0,1), [1,2), [2,2), [2,2).
            int chunkSize = (fileCount / m_ThreadsToSpawn) + 1;
            int start = 0;
            int end = 0;
            for (int i = 0; i < m_ThreadsToSpawn; i++)
            {
                start = end;
                end = Math.Min(start + chunkSize, fileCount);

                ManualResetEvent mre = new ManualResetEvent(false);
                m_ComputationCompleted[i] = mre;
                MD5Computation mc = new MD5Computation(documents, start, end, m_ComputationCompleted[i]);
                ThreadPool.QueueUserWorkItem(ComputeCallback, new object[] { mc, mre });
            }

            // Blocks the caller until every worker has signalled, so every document has been
            // attempted when this returns.
            WaitHandle.WaitAll(m_ComputationCompleted);
        }

        public void ComputeCallback(object state)
        {
            object[] args = (object[])state;
            MD5Computation mc = (MD5Computation)args[0];
            ManualResetEvent mre = (ManualResetEvent)args[1];
            try
            {
                mc.Compute();
            }
            finally
            {
                // Set in finally so the waiting caller is released even if Compute throws.
                mre.Set();
            }
        }
        
        public static string ToHexString(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length);
            for (int i = 0; i < bytes.Length; i++)
            {
                // X2 gives two uppercase hex digits per byte, so 0x0A becomes "0A".
                builder.Append(bytes[i].ToString("X2"));
            }
            return builder.ToString();
        }

        private class MD5Computation
        {
            private int startIndex;
            private int endIndex;
            private IFileDocument[] collection;
            private ManualResetEvent done;
            
            internal MD5Computation(IFileDocument[] col, int start, int end, ManualResetEvent mr)
            {
                this.collection = col;
                this.startIndex = start;
                this.endIndex = end;
                this.done = mr;
            }

            internal void Compute()
            {
                try
                {
                    for (int i = startIndex; i < endIndex; i++)
                    {
                        // A failure on one document is swallowed so that it does not stop the rest
                        // of the range.
                        try
                        {
                            collection[i].PreComputeMD5Hash();
                        }
                        catch (Exception)
                        {
                            // Ignore the error
                        }
                    }
                }
                finally
                {
                    done.Set();
                    collection = null;
                }
            }
        }
    }
}
