/*
 * Joins one search field to the others; and is 0, the default.
 */
using System;

namespace FTObjects
{
  [Serializable()]
  public enum LogicalOperator
  {
    and,
    or
  }

}
