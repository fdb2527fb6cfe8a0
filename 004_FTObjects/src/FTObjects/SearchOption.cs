/*
 * Comparison kinds for search fields, numbered in declaration order from none = 0, since no values
 * are given. SearchField treats none as no condition.
 */
namespace FTObjects
{
  public enum SearchOption
  {
    none,
    eq,
    neq,
    greater,
    greateroreq,
    less,
    lessoreq,
    like,
    notlike,
    isnull,
    isnotnull,
    today,
    yesterday,
    thisweek,
    lastweek,
    interval,
    locked,
    notlocked,
    thismonth,
    thisyear,
    folderandsubfolder,
    leftlike,
    rightlike,
    singlelike,
    exactdate
  }

}
