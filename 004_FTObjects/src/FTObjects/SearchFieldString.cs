/*
 * A text condition plus a helper that escapes LIKE wildcard characters for Oracle or SQL Server.
 * Only like with a null or empty value is reset to none. Eq with an empty string stays a
 * condition, because the base IsEmpty tests only for null.
 */
using System;
using System.Xml.Serialization;

namespace FTObjects
{
    [Serializable()]
    public class SearchFieldString : SearchField
    {
        /// <summary>
        /// "[" is handled before "%". In bracket style, escaping "%" first would produce "[%]",
        /// whose "[" would then be escaped again.
        /// </summary>
        private static string[] oraclespecialchars = {"[", "%"};
        private static string[] mssqlspecialchars = {"[", "%"};
        public SearchFieldString() : this(SearchOption.none, null) { }
        public SearchFieldString(string fieldValue) : this(SearchOption.eq, fieldValue) { }
        public SearchFieldString(SearchOption so, string fieldValue) : base(so,fieldValue,null,null)
        {
            // Set the search othion to "none" if the searchvalue is empty and the passed SO is "LIKE"
            if (so == SearchOption.like && string.IsNullOrEmpty(fieldValue))
                this.So = SearchOption.none;
        }

        public string ExactValue
        {
            get { return (string)_exactValue; }
            set { _exactValue = value; }
        }

        /// <summary>
        /// Oracle style puts a backslash in front, so "50%" gives "50\%". The other style wraps the
        /// character in brackets, giving "50[%]". Null or empty input comes back unchanged.
        /// </summary>
        public static string EscapeSqlChars(string sqlparametervalue, bool oracle)
        {
            string retval = sqlparametervalue;
            if (!string.IsNullOrEmpty(retval))
            {
                if (oracle)
                {
                    foreach (string specialchar in SearchFieldString.oraclespecialchars)
                    {
                        if (retval.Contains(specialchar))
                        {
                            retval = retval.Replace(specialchar, "\\" + specialchar);
                        }
                    }
                }
                else
                {
                    foreach (string specialchar in SearchFieldString.mssqlspecialchars)
                    {
                        if (retval.Contains(specialchar))
                        {
                            retval = retval.Replace(specialchar, "[" + specialchar + "]");
                        }
                    }
                }
            }
            return (retval);
        }


    }
}
