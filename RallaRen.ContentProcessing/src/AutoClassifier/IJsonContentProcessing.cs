/*
 * WCF service contract whose single operation takes an item as a string and returns a string.
 */
using System.ServiceModel;

namespace RallaRen.ContentProcessing.AutoClassifier
{
    [ServiceContract(Namespace = "http://rallaren.com/contentprocessing/")]
    public interface IJsonContentProcessing
    {
        [OperationContract]
        string ProcessItemJson(string item);
    }
}
