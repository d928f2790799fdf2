/*
 * Declares a WCF service contract with one operation that turns a single item into a processed
 * item.
 */
using System.ServiceModel;

namespace RallaRen.ContentProcessing.V1
{
    [ServiceContract(Namespace = "http://rallaren.example/contentprocessing/")]
    public interface IContentProcessing
    {
        [OperationContract]
        ProcessedItem ProcessItem(Item item);
    }
}
