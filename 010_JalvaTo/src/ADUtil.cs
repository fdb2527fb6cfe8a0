using System;
using System.Linq;
using System.DirectoryServices;
using System.Diagnostics;

namespace JalvaTo
{
    /// <summary>
    /// Helper class to carry out read operations from active directory
    /// </summary>
    public class ADUtil
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ADUtil()
        {
            LDAPPath = "LDAP://";
        }

        /// <summary>
        /// Path to LDAP
        /// </summary>
        public string LDAPPath { get; set; }

        /// <summary>
        /// RootDE Path
        /// </summary>
        public string RootDE
        {
            get
            {
                return LDAPPath + "RootDSE";              
            }
        }

        /// <summary>
        /// returns DirectoryEntry object from default naming context knowledge
        /// </summary>
        /// <returns>DirectoryEntry</returns>
        private DirectoryEntry getDEFromDefaultNamingContext()
        {
            try
            {
                using DirectoryEntry defNCEntry = new DirectoryEntry(RootDE);
                string defNC = defNCEntry.Invoke("GET", new object[] { "defaultNamingContext" }).ToString();
                return new DirectoryEntry(string.Format("{0}{1}", LDAPPath, defNC));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Error while creating DirectoryEntry from defaultNamingContext", new object[0]));
                Trace.WriteLine("Exception details: " + ex.Message);
                Trace.WriteLine("Exception details: " + ex.StackTrace);
            }

            // Failures are traced and not thrown, so callers get null here and must cope with it.
            return null;
        }

        /// <summary>
        /// gets user's mail and display name properties from AD
        /// uses provided arameters to find user
        /// </summary>
        /// <param name="propertyName">name of the property chose to search. LegacyExchangeDN or DisplayName</param>
        /// <param name="value">string value of of the property chose.</param>
        /// <returns>Recipient instance</returns>
        private Recipient getRecipientByProperty(string propertyName, string value)
        {
            // Always returned, even when nothing matches or the search fails, so callers get an
            // empty Recipient instead of null.
            Recipient recip = new Recipient();
            try
            {
                // Searches the whole domain from its root, so a null entry from the helper above
                // ends up in the catch below.
                using DirectoryEntry root = getDEFromDefaultNamingContext();
                using DirectorySearcher searcher = new DirectorySearcher(root);
                searcher.Filter = "(objectClass=user)";
                searcher.Sort = new SortOption(propertyName, SortDirection.Ascending);

                // Every user is checked, and the match uses case-sensitive, exact string equality.
                // When several users match, a later one overwrites the fields. A field missing on
                // that later user keeps the earlier value.
                using SearchResultCollection results = searcher.FindAll();
                foreach (var item in results)
                {
                    using DirectoryEntry entry = ((SearchResult)item).GetDirectoryEntry();
                    var prop = entry.Properties[propertyName].Value;
                    if ((prop != null) && !string.IsNullOrEmpty(prop.ToString()) && (prop.ToString().Equals(value)))
                    {
                        if (entry.Properties["Mail"].Value != null)
                        {
                            recip.Address = entry.Properties["Mail"].Value.ToString();
                        }

                        if (entry.Properties["displayName"].Value != null)
                        {
                            recip.RecipName = entry.Properties["displayName"].Value.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Lookup errors are only traced. Whatever was filled in before the failure is
                // still returned.
                Trace.WriteLine(string.Format("Error while reading '{0}' property from AD. Searched value is '{1}'", propertyName, value));
                Trace.WriteLine("Exception details: " + ex.Message);
                Trace.WriteLine("Exception details: " + ex.StackTrace);
            }
            return recip;
        }

        /// <summary>
        /// gets user's mail and display name properties from AD
        /// uses LegacyExchangeDN to find user.
        /// </summary>
        /// <param name="legacyExchangeDN">legacyExchangeDN string value</param>
        /// <returns>Recipient instance</returns>
        public Recipient GetRecipientFromExDN(string legacyExchangeDN)
        {
            return getRecipientByProperty("legacyExchangeDN", legacyExchangeDN);
        }

        /// <summary>
        /// gets user's mail and display name properties from AD
        /// uses DisplayName to find user.
        /// </summary>
        /// <param name="displayName">DisplayName string value</param>
        /// <returns>Recipient instance</returns>
        public Recipient GetRecipientFromDisplayName(string displayName)
        {
            return getRecipientByProperty("displayName", displayName);
        }
    }
}
