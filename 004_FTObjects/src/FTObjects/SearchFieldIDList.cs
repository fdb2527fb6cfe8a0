/*
 * An id-list condition: the parameterless form is none and the array form is eq. A null array
 * still sets eq, which the base IsEmpty reports as empty.
 */
using System;
using System.Xml.Serialization;


namespace FTObjects
{
    [Serializable()]
    public class SearchFieldIDList : SearchField
    {
        public SearchFieldIDList()
        {
            this.So = SearchOption.none;
        }

        public SearchFieldIDList(int[] values)
        {
            this.So = SearchOption.eq;
            this._exactValue = values;
        }

        public int[] ExactValue
        {
            get { return (int[])_exactValue; }
            set { _exactValue = value; }
        }

    }
}
