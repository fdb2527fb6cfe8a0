using System;
using System.Collections.Generic;
using ScriptAPI;
using BraroRo.Data;
using PAMPostProcessAssembly;

namespace PostProcessRecipients
{
    /// <summary>
    /// One recipient row read back from the database; Id is the key later used to link member sets
    /// to this recipient.
    /// </summary>
    [Serializable]
    class ExpRecipient
    {
        private int _id;
        private string _name;
        private string _address;
        private int _addressType;

        public ExpRecipient()
        { }
        /// <summary>
        /// Id is left at zero here and only gets a value through its setter.
        /// </summary>
        public ExpRecipient(string name, string address, int addressType)
        {
            _name = name;
            _address = address;
            _addressType = addressType;
        }
        public int Id { get { return _id; } set { _id = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string Address { get { return _address; } set { _address = value; } }
        public int AddressType { get { return _addressType; } set { _addressType = value; } }
    }
    /// <summary>
    /// Named list type so the collection itself can be serialized.
    /// </summary>
    [Serializable()]
    class ExpRecipientList : List<ExpRecipient>
    {
        public ExpRecipientList() : base() { }
    }
}
