using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// One rule a message must meet. FieldName is an EmailFilterEnum member name, or "LastChecked";
    /// Operator is a CompareOperator member name. It is exposed to COM with an auto-dual interface.
    /// </summary>
    [Serializable]
    [DataContract]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class EmailFilter
    {
        [DataMember]
        public string FieldName { get; set; }

        [DataMember]
        public string Operator { get; set; }

        [DataMember]
        public string FieldValue { get; set; }
    }
}
