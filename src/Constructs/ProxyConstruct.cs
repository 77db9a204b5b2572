/*
 * Data-contract settings for reaching a server through a proxy (host, proxy kind, credentials and
 * port), serialized as data members but hidden from COM.
 */
using BelveNex.Triggers.Email.Enums;
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace BelveNex.Triggers.Email.Constructs
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    [ComVisible(false)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ProxyConstruct
    {
        [DataMember]
        public string Server { get; set; }

        [DataMember]
        public ProxyType Type { get; set; }

        [DataMember]
        public string Username { get; set; }


        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Port is an int and stays 0 when never set.
        /// </summary>
        [DataMember]
        public int Port { get; set; }
    }
}
