/*
 * Data-contract holder for the parts of an EWS address; Utility.BuildEWSUrlConstruct fills it from
 * a URL and leaves all three properties unset when the URL doesn't split into four pieces.
 */
using BelveNex.Constructs.v11;
using BelveNex.Triggers.Email.Enums;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace BelveNex.Triggers.Email.Constructs
{
    [Serializable]
    [DataContract]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class EWSUrlConstruct
    {
        [DataMember]
        public string EmailAddress { get; set; }

        [DataMember]
        public string Server { get; set; }

        [DataMember]
        public HttpProtocol Protocol { get; set; }
    }
}
