/*
 * A date condition with nullable exact, start and end values, and helpers that turn them into a
 * range. The constructor replaces greater or less with none when no bound is given; greateroreq,
 * lessoreq and all other options are kept.
 */
using System;
using System.Xml.Serialization;
namespace FTObjects
{
    [Serializable()]
    public class SearchFieldDate : SearchField
    {
        public SearchFieldDate() : this(SearchOption.none, null, null, null) { }
        public SearchFieldDate(DateTime fieldValue) : this(SearchOption.eq, fieldValue, null, null) { }
        public SearchFieldDate(SearchOption so) : this(so, null, null, null) { }
        public SearchFieldDate(SearchOption so, DateTime? fieldValue, DateTime? startValue, DateTime? endValue) : base(so, fieldValue, startValue, endValue)
        {
            // Set the search option to "none" if no bound is given and the passed SO is "greater" or "less"
            if (this._so == SearchOption.greater || this._so == SearchOption.less)
                if (!startValue.HasValue && !endValue.HasValue)
                    this._so = SearchOption.none;
        }

        public DateTime? ExactValue
        {
            get { return (DateTime?)_exactValue; }
            set { _exactValue = value; }
        }
        
        /// <summary>
        /// Read-only flags that follow the XmlSerializer xxxSpecified pattern, so a null value is
        /// left out of the XML.
        /// </summary>
        [XmlIgnore()]
        public bool ExactValueSpecified
        {
            get { return _exactValue != null; }
        }
        
        public DateTime? StartValue
        {
            get { return (DateTime?)_startValue; }
            set { _startValue = value; }
        }
        
        [XmlIgnore()]
        public bool StartValueSpecified
        {
            get { return _startValue != null; }
        }
        
        public DateTime? EndValue
        {
            get { return (DateTime?)_endValue; }
            set { _endValue = value; }
        }
        
        [XmlIgnore()]
        public bool EndValueSpecified
        {
            get { return _endValue != null; }
        }
        

        /// <summary>
        /// The exact value wins over the start bound; with neither, DateTime.MinValue leaves the
        /// range open below.
        /// </summary>
        public DateTime Start()
        {
            return ExactValue.HasValue ? ExactValue.Value : (StartValue.HasValue ? StartValue.Value : DateTime.MinValue);
        }
        /// <summary>
        /// An exact value is extended by one day. An exact value at midnight therefore yields the
        /// range up to the next midnight, covering that whole day. Otherwise the end bound or
        /// DateTime.MaxValue is used.
        /// </summary>
        public DateTime End()
        {
            return ExactValue.HasValue ? ExactValue.Value.AddDays(1) : (EndValue.HasValue ? EndValue.Value : DateTime.MaxValue);
        }
        
    }

}
