/*
 * A Recipient with a read-only numeric id set only by the four-argument constructor, which passes
 * RecipientType.UNKNOWN; otherwise Id stays 0.
 */
using System;

namespace FTObjects
{
    [Serializable]
    public class ExpRecipient:Recipient
    {
        int _id;
        public int Id
        {
            get { return this._id; }
        }
        public ExpRecipient()
            : base()
        {
        }
        public ExpRecipient(int id, string displayName, string address, RecipientAddressType addressType)
            : base(displayName, address, RecipientType.UNKNOWN, addressType)
        {
            _id = id;
        }
    }
}
