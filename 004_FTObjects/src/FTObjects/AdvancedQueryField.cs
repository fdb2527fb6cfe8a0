/*
 * Pairs a field name, empty by default, with a SearchField value created up front, so neither is
 * null until a setter assigns null.
 */
using System;

namespace FTObjects
{
    [Serializable]
    public class AdvancedQueryField
    {
        String _name = string.Empty;

        SearchField _field = new SearchField();

        public String FieldName
        {
            get { return this._name; }
            set { this._name = value; }
        }
        public SearchField FieldValue
        {
            get { return this._field; }
            set { this._field = value; }
        }
    }
}
