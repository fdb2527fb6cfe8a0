/*
 * Holds the in-memory form of a tagging rule: a tag name, a set of property tests combined by AND
 * or OR, and the mailboxes that receive the tag. ConditionItem objects are read from XML by the
 * XmlSerializer, which is why they expose attribute-mapped properties and a parameterless
 * constructor. Each ConditionItem tests one message value through IsValid.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace PostProcessAutoTagging.Classes
{
    public class Condition
    {
        private ConditionItem[] _conditionItems; //list of ConditionItems

        private string _tag;
        public string Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        private bool _andconditions;
        /// <summary>
        /// True combines the items with AND and false with OR; the caller stops at the first item
        /// that decides the result.
        /// </summary>
        public bool AndConditions
        {
            get { return _andconditions; }
            set { _andconditions = value; }
        }

        public ConditionItem[] ConditionItems
        {
            get { return _conditionItems; }
            set { _conditionItems = value; }
        }
        private bool _addTagToOwner;
        public bool AddTagToOwner
        {
            get { return _addTagToOwner; }
            set { _addTagToOwner = value; }
        }

        private int[] _addTagToAdditionalUsers;
        /// <summary>
        /// Extra mailbox ids to tag besides the owner; null when the stored column is empty.
        /// </summary>
        public int[] AddTagToAdditionalUsers
        {
            get { return _addTagToAdditionalUsers; }
            set { _addTagToAdditionalUsers = value; }
        }

        private int _id;

        public int Id
        {
            get { return _id; }
        }

        public Condition(int id, bool andconditions, string tag, ConditionItem[] conditionItems, bool addTagToOwner, int[] addTagToAdditionalUsers)
        {
            _id = id;
            _andconditions = andconditions;
            _tag = tag;
            _conditionItems = conditionItems;
            _addTagToOwner = addTagToOwner;
            _addTagToAdditionalUsers = addTagToAdditionalUsers;
        }
    }

    public enum MailProperty
    {
        SUBJECT,
        BODY,
        SENDER
    }

    public enum Operation
    {
        NONE,
        EQUALS,
        CONTAINS
    }
    /// <summary>
    /// Serialized with each property as an XML attribute and enums written by name, e.g.
    /// Property="SUBJECT" Op="CONTAINS" Value="invoice".
    /// </summary>
    [Serializable]
    public class ConditionItem
    {
        private MailProperty _property;
        private Operation _op;
        private string _value;

        [XmlAttribute]
        public MailProperty Property
        {
            get { return _property; }
            set { _property = value; }
        }

        [XmlAttribute]
        public Operation Op
        {
            get { return _op; }
            set { _op = value; }
        }

        [XmlAttribute]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Required by XmlSerializer, which creates the instance first and then fills in the
        /// attributes.
        /// </summary>
        public ConditionItem() { }

        public ConditionItem(MailProperty property, Operation op, string value)
        {
            _property = property;
            _op = op;
            _value = value;
        }

        /// <summary>
        /// Both operations compare case-insensitively and return false for a null or empty message
        /// value. EQUALS needs the whole text to match, while CONTAINS needs only a substring, so
        /// "Your Invoice" contains "invoice". NONE, or any other operation, returns false.
        /// </summary>
        public bool IsValid(string propertyValue)
        {
            switch (_op)
            {
                case Operation.EQUALS:
                    return !string.IsNullOrEmpty(propertyValue) && string.Compare(propertyValue, _value, StringComparison.InvariantCultureIgnoreCase) == 0; 

                case Operation.CONTAINS:
                    return !string.IsNullOrEmpty(propertyValue) && propertyValue.ToLowerInvariant().Contains(_value.ToLowerInvariant());
            }

            return false;
        }
    }

}
