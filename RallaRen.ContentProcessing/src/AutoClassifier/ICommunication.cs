/*
 * WCF service contract with one operation that takes a test string and returns a string.
 */
using System.ServiceModel;

namespace RallaRen.ContentProcessing.AutoClassifier
{
    [ServiceContract(Namespace = "http://rallaren.com/autoclassifier/")]
    public interface ICommunication
    {
        [OperationContract]
        string TestCommunications(string testValue);
    }
}
