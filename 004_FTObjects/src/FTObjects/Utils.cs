/*
 * Defines the strings "1" and "0" for true and false.
 */
namespace FTObjects
{
    public class Utils
    {
        #region True, False
        public const string TrueString = "1";
        public const string FalseString = "0";
        #endregion True, False
    }
}
