/*
 * WCF service contract, in the same contract namespace as the JSON one, whose single operation
 * takes an item as a string and returns a string.
 */
using System.ServiceModel;

namespace RallaRen.ContentProcessing.AutoClassifier
{
    [ServiceContract(Namespace = "http://rallaren.com/contentprocessing/")]
    public interface IXmlContentProcessing
    {
        [OperationContract]
        string ProcessItemXml(string item);
    }
}
