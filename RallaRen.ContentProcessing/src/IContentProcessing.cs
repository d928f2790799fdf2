/*
 * Declares a WCF contract that turns an Item into a ProcessedItem, and a LogLevel scale that runs
 * from Error as 1 to Debug as 4.
 */
using RallaRen.ContentProcessing.AutoClassifier;
using System.ServiceModel;

namespace RallaRen.ContentProcessing
{
    [ServiceContract(Namespace = "http://rallaren.com/contentprocessing/")]
    public interface IContentProcessing
    {
        [OperationContract]
        ProcessedItem ProcessItem(Item item);
    }

     public enum LogLevel
    {
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }
}
