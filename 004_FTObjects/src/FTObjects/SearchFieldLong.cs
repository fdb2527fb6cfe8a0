/*
 * An integer condition with nullable exact, start and end values and range helpers. The
 * constructor turns any option into none when no value is given, except isnull and isnotnull,
 * which need no value: (greater, null, null, null) becomes none, while (isnull, null, null, null)
 * stays isnull.
 */
using System.Xml.Serialization;
using System;
namespace FTObjects
{
    [Serializable()]
    public class SearchFieldLong : SearchField
    {
        public SearchFieldLong() : this(SearchOption.none, null, null, null) { }
        public SearchFieldLong(SearchOption so, long? fieldValue, long? startValue, long? endValue)
            : base(
            (so != SearchOption.isnull && so != SearchOption.isnotnull && !fieldValue.HasValue && !startValue.HasValue
            && !endValue.HasValue)
                ? SearchOption.none
                : so, fieldValue, startValue, endValue)
        { }


        public long? ExactValue
        {
            get { return (long?)_exactValue; }
            set { _exactValue = value; }
        }

        [XmlIgnore()]
        public bool ExactValueSpecified
        {
            get { return _exactValue != null; }
        }

        public long? StartValue
        {
            get { return (long?)_startValue; }
            set { _startValue = value; }
        }

        [XmlIgnore()]
        public bool StartValueSpecified
        {
            get { return _startValue != null; }
        }

        public long? EndValue
        {
            get { return (long?)_endValue; }
            set { _endValue = value; }
        }

        [XmlIgnore()]
        public bool EndValueSpecified
        {
            get { return _endValue != null; }
        }


        /// <summary>
        /// Unlike SearchFieldDate.End, an exact value is returned as it is, so Start and End are
        /// equal for it. Missing bounds fall back to long.MinValue and long.MaxValue.
        /// </summary>
        public long Start()
        {
            return ExactValue.HasValue ? ExactValue.Value : (StartValue.HasValue ? StartValue.Value : long.MinValue);
        }

        public long End()
        {
            return ExactValue.HasValue ? ExactValue.Value : (EndValue.HasValue ? EndValue.Value : long.MaxValue);
        }

    }

}
