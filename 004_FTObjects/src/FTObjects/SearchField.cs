/*
 * Stores one search condition: a SearchOption, a LogicalOperator that joins it to other
 * conditions, and three untyped values, an exact value plus a start and an end bound. Typed
 * subclasses expose the values through casts and adjust the option in their constructors, so a
 * condition with nothing to compare becomes none.
 */
using System;
using System.Xml.Serialization;

namespace FTObjects
{
    /// <summary>
    /// Base class of the different types of search field containers
    /// </summary>
    [Serializable()]
    public class SearchField
    {
        protected LogicalOperator _lo;
        protected object _exactValue;
        protected object _startValue;
        protected object _endValue;
        protected SearchOption _so = SearchOption.eq;
        
        public SearchField() { }

        /// <summary>
        /// This overload always joins with and. The parameterless constructor also ends up with
        /// and, because and is the enum's 0 value.
        /// </summary>
        protected SearchField(SearchOption so, object exactValue, object startValue, object endValue)
        {
            _so = so;
            _exactValue = exactValue;
            _startValue = startValue;
            _endValue = endValue;
            _lo = LogicalOperator.and;
        }

        protected SearchField(SearchOption so, object exactValue, object startValue, object endValue, LogicalOperator logOperator)
        {
            _so = so;
            _exactValue = exactValue;
            _startValue = startValue;
            _endValue = endValue;
            _lo = logOperator;
        }

        public LogicalOperator logOperator
        {
            get { return _lo; }
            set { _lo = value; }
        }

        public SearchOption So
        {
            get { return this._so; }
            set { this._so = value; }
        }

        /// <summary>
        /// Only none, or eq without an exact value, counts as empty. For example, greater with no
        /// bounds is not empty here, which is why subclasses reset such options to none.
        /// </summary>
        public virtual bool IsEmpty()
        {
            if (this._so == SearchOption.none)
                return true;
            if (this._so == SearchOption.eq && this._exactValue == null)
                return true;

            return false;
        }
    }

}
