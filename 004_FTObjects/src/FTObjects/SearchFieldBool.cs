/*
 * A condition that carries no value, so the option alone is the test. IsEmpty ignores the missing
 * exact value that the base check would treat as empty.
 */
using System.Xml.Serialization;
using System;
namespace FTObjects
{
    [Serializable()]
    public class SearchFieldBool : SearchField
    {
        public SearchFieldBool() : this(SearchOption.none) { }

        public SearchFieldBool(SearchOption so) : base(so, null, null, null) { }

        public override bool IsEmpty()
        {
            return this._so == SearchOption.none;
        }

    }

}
