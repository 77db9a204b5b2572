using BelveNex.Triggers.Email.Enums;
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The email trigger's runtime settings: the server settings, how often to poll, and the filters
    /// that a message must meet. It is exposed to COM with an auto-dual interface.
    /// </summary>
    [Serializable]
    [DataContract]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class EmailTriggerConstruct : EmailConstruct
    {
        /// <summary>
        /// Seconds between two checks of the mailbox.
        /// </summary>
        [DataMember]
        public int PollingInterval { get; set; }

        [DataMember]
        public EmailFilterType EmailFilterType { get; set; }

        [DataMember]
        public ObservableCollection<EmailFilter> EmailFilters { get; set; }
    }
}
