/*
 * Declares a WCF service contract with one operation that turns a batch of items into processed
 * items.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace RallaRen.ContentProcessing
{
    /// <summary>
    /// Clients must use the same contract namespace, because it qualifies the SOAP message and
    /// element names.
    /// </summary>
    [ServiceContract(Namespace = "http://rallaren.example/contentprocessing/")]
    public interface IBatchContentProcessing
    {
        [OperationContract]
        List<ProcessedItem> ProcessBatchItems(List<Item> items);
    }
}
