/*
 * Data-contract base that gives every new instance a fresh GUID string, so each reported fault can
 * be correlated.
 */
using System;
using System.Runtime.Serialization;

namespace SmartPreview.Common.Contracts
{
    [DataContract]
    public class CorrelationEx
    {
        [DataMember]
        public string Correlation { get; set; }

        public CorrelationEx()
        {
            Correlation = Guid.NewGuid().ToString();
        }
    }
}
