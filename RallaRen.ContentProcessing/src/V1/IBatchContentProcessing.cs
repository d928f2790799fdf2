/*
 * Declares a WCF service contract whose one operation takes a list of items and returns their
 * processed results.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace RallaRen.ContentProcessing.V1
{
    [ServiceContract(Namespace = "http://rallaren.example/contentprocessing/")]
    public interface IBatchContentProcessing
    {
        [OperationContract]
        List<ProcessedItem> ProcessBatchItems(List<Item> items);
    }
}
