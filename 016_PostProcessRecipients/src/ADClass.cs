using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Diagnostics;
using System.Text;

namespace PostProcessRecipients
{
    /// <summary>
    /// Class used towards AD
    /// </summary>
    internal sealed class ADClass
    {
        private const string EMPTY = "Empty";

        /// <summary>
        /// Initialize ADClass as Singelton instance
        /// </summary>
        internal static void InitInstance()
        {
            // Double-checked locking: the unlocked test skips the lock once the instance exists,
            // and the second test inside the lock stops two threads that both saw null from
            // constructing twice; _this is volatile so the published reference is seen by other
            // threads.
            if (_this == null)
            {
                lock (typeof(ADClass))
                {
                    if (_this == null)
                        _this = new ADClass();
                }
            }
        }

        /// <summary>
        /// Private constructor. Force to use Singleton Pattern.
        /// </summary>
        private ADClass()
        {
            // Construction only runs the static Init, so the instance holds no state of its own;
            // creating it is what fills the static fields the other members read.
            ADClass.Init();
        }

        /// <summary>
        /// Initialize ADClass properties
        /// </summary>
        private static void Init()
        {
            // Set defaultdomain:
            try
            {
                // The RootDSE path names no server, so the directory is located from the current
                // logon context.
                using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
                {
                    // defaultNamingContext is the domain root DN, for example DC=ad,DC=local, and
                    // is kept as DefaultDomain.
                    string context = rootDSE.Invoke("GET", new object[] { "defaultNamingContext" }).ToString();
                    
                    // Write values to the trace listener.
                    Trace.WriteLine("ADClass >> Default naming context = " + context);

                    _defaultDomain = context;
                }
            }
            catch (Exception ex)
            {
                // A bind or read failure leaves DefaultDomain empty instead of stopping
                // construction.
                Trace.WriteLine("ADClass >> Failed to query ROOTDSE >> " + ex.Message);
                _defaultDomain = String.Empty;
            }

            // Placed after the try/catch so the SID list is filled whether or not RootDSE was
            // readable.
            GetWellKnownSIDs();
        }

        /// <summary>
        /// Returns the full LDAP path for the default Domain (i.e. "LDAP://")
        /// </summary>
        public static string BaseLDAP
        {
            get { return _baseLDAP; }
        }

        /// <summary>
        /// DEfault Domain
        /// </summary>
        public static string DefaultDomain
        {
            // Empty until InitInstance has run, and also empty when RootDSE could not be read.
            get { return _defaultDomain; }
        }

        /// <summary>
        /// Search Active Directory
        /// </summary>
        public static List<XChild> SearchActiveDirectory(string basePath, string searchFor, string objectClass, string objectCategory)
        {
            // Returns one XChild per hit under basePath, or null when the bind or the search
            // itself throws; a hit lacking cn or name is traced and dropped by the inner catch, so
            // the list can be partial.
            try
            {
                List<XChild> collection = new List<XChild>();

                using (DirectoryEntry entry = new DirectoryEntry(basePath))
                {
                    using (DirectorySearcher mySearcher = new DirectorySearcher())
                    {
                        mySearcher.SearchRoot = entry;
                        // Subtree scope with a nonzero PageSize makes the searcher page through
                        // results in blocks of 100, so hits beyond the server's size limit are
                        // still returned.
                        mySearcher.SearchScope = SearchScope.Subtree;
                        mySearcher.PropertiesToLoad.Add("cn");
                        mySearcher.PageSize = 100;

                        mySearcher.PropertiesToLoad.Add("name");
                        mySearcher.PropertiesToLoad.Add("objectClass");
                        mySearcher.PropertiesToLoad.Add("displayName");

                        // With no objectClass, searchFor is matched as a cn prefix (abc becomes
                        // (cn=abc*)), or every object with a cn is returned; with objectClass,
                        // both objectCategory and objectClass must match, and searchFor must match
                        // cn exactly unless the caller supplies wildcards.
                        if (String.IsNullOrEmpty(objectClass))
                        {
                            if (String.IsNullOrEmpty(searchFor))
                            {
                                // no objectclass -> no search for
                                mySearcher.Filter = "(cn=*)";
                            }
                            else
                            {
                                // no objectclass
                                mySearcher.Filter = "(cn=" + EscapeFilterValue(searchFor) + "*)";
                            }
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(searchFor))
                            {
                                // no search for
                                mySearcher.Filter = "(&(objectCategory=" + EscapeFilterValue(objectCategory) + ")(objectClass=" + EscapeFilterValue(objectClass) + "))";
                            }
                            else
                            {
                                // search for ... and objectclass
                                mySearcher.Filter = "(&(objectCategory=" + EscapeFilterValue(objectCategory) + ")(objectClass=" + EscapeFilterValue(objectClass) + ")(cn=" + EscapeFilterValue(searchFor) + "))";
                            }
                        }

                        // Write values to the trace listener.
                        Trace.WriteLine(String.Format(
                            "SearchActiveDirectory >> Search for: {0}. Object types: {1} | {2}",
                            searchFor, objectClass, objectCategory));

                        using SearchResultCollection res = mySearcher.FindAll();

                        // Write values to the trace listener.
                        Trace.WriteLine("SearchActiveDirectory >> Hit count: " + res.Count);

                        // Each hit is classified from its objectClass values in a fixed order, and
                        // the first match wins.
                        foreach (SearchResult result in res)
                        {
                            XObjectTypes objectType = XObjectTypes.User;

                            try
                            {
                                bool container = false;

                                // Indexing [0] throws when cn or name was not returned; the
                                // per-result catch then drops only that hit.
                                string cn = result.Properties["cn"][0].ToString();
                                string name = result.Properties["name"][0].ToString();
                                // displayName is optional; cn is the fallback shown for the item.
                                string dispName = cn;
                                if (result.Properties.Contains("displayName")) {
                                    dispName = result.Properties["displayName"][0].ToString();
                                }
                                
                                ResultPropertyValueCollection oclass = result.Properties["objectClass"];
                                // container is checked before organizationalUnit, and computer
                                // before user/person, because an AD computer object also carries
                                // the user and person classes and would otherwise be classed as a
                                // user.
                                if (oclass.Contains("container"))
                                {
                                    // Only Container and OU hits get the container flag; groups
                                    // are not flagged as containers here.
                                    container = true;
                                    objectType = XObjectTypes.Container;
                                }
                                else if (oclass.Contains("organizationalUnit"))
                                {
                                    container = true;
                                    objectType = XObjectTypes.OU;
                                }
                                else if (oclass.Contains("group"))
                                {
                                    objectType = XObjectTypes.Group;
                                }
                                else if (oclass.Contains("computer"))
                                {
                                    objectType = XObjectTypes.Computer;
                                }
                                else if (oclass.Contains("user") || oclass.Contains("person"))
                                {
                                    objectType = XObjectTypes.User;
                                }
                                else
                                {
                                    // Anything that matched none of the checks above becomes
                                    // Object.
                                    objectType = XObjectTypes.Object;
                                }

                                // The hit's full ADsPath is stored in the item, and later lookups
                                // bind to that path.
                                XChild item = new XChild(name, cn, result.Path, objectType, container);
                                item.DisplayName = dispName;
                                collection.Add(item);
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine("SearchActiveDirectory" + ex.Message);
                            }
                        }
                    }
                }

                // An empty list means the search ran but nothing usable matched; null means the
                // bind or search failed.
                return collection;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SearchActiveDirectory" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Escapes characters with a special meaning in an LDAP filter value (wildcards are kept)
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            // Null and empty are passed through unchanged, so the callers' filter strings keep
            // their shape.
            if (String.IsNullOrEmpty(value))
                return value;

            // Backslash is replaced first so that the backslashes added by the later replacements
            // are not escaped again. Example: Sales(EU) becomes Sales\28EU\29, while an asterisk
            // stays as it is and still acts as a wildcard.
            return value.Replace("\\", "\\5c").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        /// <summary>
        /// Search Active Directory where SID matches
        /// </summary>
        private static List<XChild> SearchActiveDirectoryCompareSID(string basePath, string objectClass, string objectCategory, string SID)
        {
            // Finds objects whose objectSid equals the given string SID; returns null on an empty
            // SID, a conversion failure or a failed search, and otherwise a list that may be
            // empty.
            try
            {
                if (String.IsNullOrEmpty(SID))
                    throw new Exception("The entered SID is invalid.");

                // Write values to the trace listener.
                Trace.WriteLine(String.Format("Entered SID: {0}", SID));

                // objectSid is binary, so the string SID is converted to bytes and each byte is
                // written as a backslash plus two hex digits, the LDAP filter escape for raw
                // bytes; a byte of 5 becomes \05 and 0x2A becomes \2A.
                byte[] sidBytes = Security.ConvertStringSidToByte(SID);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < sidBytes.Length; i++)
                {
                    // ToString("X") gives a single digit for values below 16, so PadLeft restores
                    // the two-digit width the escape needs.
                    string hexByte = sidBytes[i].ToString("X").PadLeft(2, '0');
                    sb.Append(@"\");
                    sb.Append(hexByte);
                }

                string sidString = sb.ToString();

                List<XChild> collection = new List<XChild>();

                using (DirectoryEntry entry = new DirectoryEntry(basePath))
                {
                    using (DirectorySearcher mySearcher = new DirectorySearcher())
                    {
                        mySearcher.SearchRoot = entry;
                        mySearcher.SearchScope = SearchScope.Subtree;
                        mySearcher.PropertiesToLoad.Add("cn");
                        mySearcher.PageSize = 100;

                        mySearcher.PropertiesToLoad.Add("name");
                        mySearcher.PropertiesToLoad.Add("objectClass");
                        mySearcher.PropertiesToLoad.Add("displayName");
                        mySearcher.PropertiesToLoad.Add("objectsid");

                        if (String.IsNullOrEmpty(objectClass))
                        {
                            // Without objectClass the SID alone selects the object, whatever its
                            // type.
                            mySearcher.Filter = "(objectSid=" + sidString + ")";
                        }
                        else
                        {
                            mySearcher.Filter = "(&(objectCategory=" + objectCategory + ")(objectClass=" + objectClass + ")(objectSid=" + sidString + "))";
                        }

                        using SearchResultCollection res = mySearcher.FindAll();

                        foreach (SearchResult result in res)
                        {
                            // Every hit here is labelled User with container true, whatever its
                            // real class; GetAllMembersFromAD reads only the Path of these items.
                            XObjectTypes objectType = XObjectTypes.User;

                            try
                            {
                                string cn = result.Properties["cn"][0].ToString();
                                string name = result.Properties["name"][0].ToString();
                                string dispName = cn;
                                if (result.Properties.Contains("displayName"))
                                {
                                    dispName = result.Properties["displayName"][0].ToString();
                                }

                                string sid = string.Empty;
                                if (result.Properties.Contains("objectSid"))
                                {
                                    // The returned objectSid is converted back to string form so
                                    // it can be compared with the requested SID.
                                    sid = Security.ConvertSidToStringSid((byte[])result.Properties["objectSid"][0]);
                                }

                                XChild item = new XChild(name, cn, result.Path, objectType, true);
                                item.DisplayName = dispName;

                                // String == is an ordinal, case-sensitive comparison, so the
                                // caller's SID must be in the same form ConvertSidToStringSid
                                // produces, or the hit is dropped.
                                if (sid == SID)
                                {
                                    collection.Add(item);
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine("SearchActiveDirectoryCompareSID >> " + ex.Message);
                            }
                        }
                    }
                }

                return collection;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SearchActiveDirectoryCompareSID >> " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Convert DirectoryEntry to MailboxInfo
        /// </summary>
        private static MailboxInfo GetOneMailboxFromADIntern(DirectoryEntry de, out string errorText)
        {
            // Validates a user entry and copies its attributes into a MailboxInfo. On any
            // rejection it returns null with errorText naming the reason and the path; on success
            // errorText is empty. The caller owns de and disposes it.
            try
            {
                string displayName = String.Empty;
                string logonName = String.Empty;
                string mailboxDN = String.Empty;
                string alias = String.Empty;
                string ldapPath = String.Empty;
                string email = String.Empty;
                string mdb = String.Empty;
                string mdbDN = String.Empty;
                string domain = String.Empty;
                string sid = String.Empty;

                // cn must be present for the entry to be accepted.
                if (de.Properties.Contains("cn"))
                {
                    string cn = de.Properties["cn"].Value.ToString();
                    if (cn == null)
                        cn = String.Empty;
                }
                else
                {
                    errorText = "No cn property found for mailbox " + de.Path;
                    return null;
                }

                // displayName is optional and stays empty when it is missing; unlike the group
                // readers, there is no fallback to name.
                if (de.Properties.Contains("displayName"))
                {
                    displayName = de.Properties["displayName"].Value.ToString();
                    if (displayName == null)
                        displayName = String.Empty;
                }


                if (de.Properties.Contains("objectClass"))
                {
                    // first test if user... is available:
                    //  top
                    //  person
                    //  organizationalPerson
                    //  user

                    bool bTop = false;
                    bool bUser = false;
                    bool bPerson = false;
                    bool bOrgPerson = false;
                    // For a multi-valued attribute, Value is an object[], and this cast depends on
                    // that.
                    object[] typeChain = (object[])de.Properties["objectClass"].Value;
                    foreach (string className in typeChain)
                    {
                        switch (className)
                        {
                            case "top":
                                bTop = true;
                                break;
                            case "user":
                                bUser = true;
                                break;
                            case "person":
                                bPerson = true;
                                break;
                            case "organizationalPerson":
                                bOrgPerson = true;
                                break;
                        }
                    }
                    // All four classes must appear, in any order. A computer object has them too,
                    // so this check alone does not exclude computers; TestADObject filters those
                    // out before calling here.
                    if (!(bTop && bUser && bPerson && bOrgPerson))
                    {
                        errorText = "Property objectClass is incorrect for mailbox " + de.Path;
                        return null;
                    }
                }
                else
                {
                    errorText = "No objectClass property found for mailbox " + de.Path;
                    return null;
                }

                // sAMAccountName is required: it becomes LogonName, is the fallback alias, and
                // forms the domain\logon name for the SID lookup below.
                if (de.Properties.Contains("sAMAccountName"))
                {
                    logonName = de.Properties["sAMAccountName"].Value.ToString();
                    if (logonName == null)
                        logonName = String.Empty;
                }
                else
                {
                    errorText = "No sAMAccountName property found for mailbox " + de.Path;
                    return null;
                }

                if (de.Properties.Contains("legacyExchangeDN"))
                {
                    // legacyExchangeDN becomes MailboxDN and stays empty when the user has none.
                    mailboxDN = de.Properties["legacyExchangeDN"].Value.ToString();
                    if (mailboxDN == null)
                        mailboxDN = String.Empty;
                }

                // Without mailNickname the alias falls back to the logon name.
                if (de.Properties.Contains("mailNickname"))
                {
                    alias = de.Properties["mailNickname"].Value.ToString();
                }
                else
                {
                    alias = logonName;
                }

                // The entry's ADsPath is the default, and distinguishedName replaces it when
                // present, so LDAPPath usually holds a bare DN that GetDomainFromLDAP can parse.
                ldapPath = de.Path;
                if (de.Properties.Contains("distinguishedName")) {
                    ldapPath = de.Properties["distinguishedName"].Value.ToString();
                }
 
                if (de.Properties.Contains("mail"))
                {
                    email = de.Properties["mail"].Value.ToString();
                }
                else
                {
                    email = String.Empty;
                }

                // user only:
                if (de.Properties.Contains("homeMDB"))
                {
                    mdbDN = de.Properties["homeMDB"].Value.ToString();
                }

                // Derived from the DN: CN=U,OU=X,DC=ad,DC=local gives ad.local; the result is
                // empty when the DN has no ,DC= part.
                domain = GetDomainFromLDAP(ldapPath);

                // The stored objectSid is preferred; otherwise the SID is looked up by account
                // name, as ad.local\logon when a domain was found or as the bare logon name when
                // it was not.
                if (de.Properties.Contains("objectSid"))
                {
                    sid = Security.ConvertSidToStringSid((byte[])de.Properties["objectSid"].Value);
                }
                else
                {
                    sid = Security.GetAccountSid(String.IsNullOrEmpty(domain) ? logonName : domain + "\\" + logonName);
                }

                // A null SID from the lookup is stored as empty, so the SID handed to MailboxInfo
                // is not null; GetAllMembersFromAD uses it as the dictionary key.
                MailboxInfo mbxInfo = new MailboxInfo()
                {
                    LogonName = logonName,
                    Alias = alias,
                    LDAPPath = ldapPath,
                    DisplayName = displayName,
                    Email = email,
                    MailboxDN = mailboxDN,
                    SID = ((sid == null) ? String.Empty : sid),
                    DomainName = domain
                };

                errorText = String.Empty;

                return mbxInfo;
            }
            catch (Exception ex)
            {
                // The failing path is traced and also returned in errorText, so the caller can
                // report which object could not be read.
                Trace.WriteLine("GetOneMailboxFromADIntern >> " + ex.Message);
                Trace.WriteLine("GetOneMailboxFromADIntern >> Failing object: " + de.Path);
                errorText = "Failed to read mailbox from AD " + de.Path + ". " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Opens adPath, validates it as a group or dynamic distribution list and returns a
        /// GroupInfo, or null with errorText giving the reason; the entry it opened is disposed in
        /// the finally block on every exit.
        /// </summary>
        public static GroupInfo GetOneGroupFromAD(string adPath, out string errorText)
        {
            DirectoryEntry de = null;
            try
            {
                // perform search
                try
                {
                    // Reading Name forces the entry to bind, so an unknown or unreachable path
                    // fails here and is reported through errorText.
                    de = SafeOpenDirectoryEntry(adPath);
                    string temp = de.Name;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("GetOneGroupFromAD" + ex.Message);
                    errorText = ex.Message;
                    Trace.WriteLine("GetOneGroupFromAD >> " + ex.Message);
                    return null;
                }

                string displayName = String.Empty;
                string logonName = String.Empty;
                string guid = String.Empty;
                string alias = String.Empty;
                string ldapPath = String.Empty;
                string email = String.Empty;
                string cn = String.Empty;
                string domain = String.Empty;
                string sid = String.Empty;
                bool maybeDynDL = false;

                if (de.Properties.Contains("cn"))
                {
                    cn = de.Properties["cn"].Value.ToString();
                    if (cn == null)
                        cn = String.Empty;
                }
                else
                {
                    errorText = "No cn property found for group " + adPath;
                    return null;
                }

                // The display name falls back from displayName to name to the entry's RDN from
                // de.Name, so a missing attribute does not leave it empty.
                if (de.Properties.Contains("displayName"))
                {
                    displayName = de.Properties["displayName"].Value.ToString();
                    if (displayName == null)
                        displayName = String.Empty;
                }
                else if (de.Properties.Contains("name"))
                {
                    displayName = de.Properties["name"].Value.ToString();
                }
                else
                {
                    displayName = de.Name;
                }

                if (de.Properties.Contains("objectClass"))
                {
                    // first test if group... is available:
                    //  top
                    //  group

                    bool bTop = false;
                    bool bGroup = false;
                    // The flags require top plus either group or msExchDynamicDistributionList;
                    // maybeDynDL also relaxes the sAMAccountName rule below.
                    object[] typeChain = (object[])de.Properties["objectClass"].Value;
                    foreach (string className in typeChain)
                    {
                        switch (className)
                        {
                            case "top":
                                bTop = true;
                                break;
                            case "group":
                                bGroup = true;
                                break;
                            case "msExchDynamicDistributionList":
                                maybeDynDL = true;
                                break;
                        }
                    }
                    if (!(bTop && (bGroup || maybeDynDL)))
                    {
                        errorText = "Property objectClass is incorrect for group " + de.Path;
                        return null;
                    }
                }
                else
                {
                    errorText = "No objectClass property found for group " + de.Path;
                    return null;
                }

                // A dynamic distribution list may lack sAMAccountName, so its cn stands in; a
                // plain group without it is rejected.
                if (de.Properties.Contains("sAMAccountName"))
                {
                    logonName = de.Properties["sAMAccountName"].Value.ToString();
                    if (logonName == null)
                        logonName = String.Empty;
                }
                else if (maybeDynDL)
                {
                    logonName = cn;
                }
                else
                {
                    errorText = "No sAMAccountName property found for group " + de.Path;
                    return null;
                }

                // objectGUID is required; it is rendered as uppercase hex in stored byte order,
                // not in the dashed Guid format.
                guid = GetGUIDFromLDAPObject(de);
                if (String.IsNullOrEmpty(guid))
                {
                    errorText = "No objectGUID property found for group " + de.Path;
                    return null;
                }

                if (de.Properties.Contains("mailNickname"))
                {
                    alias = de.Properties["mailNickname"].Value.ToString();
                }
                else
                {
                    alias = logonName;
                }

                ldapPath = de.Path;
                if (de.Properties.Contains("distinguishedName")) {
                    ldapPath = de.Properties["distinguishedName"].Value.ToString();
                }
 
                if (de.Properties.Contains("mail"))
                {
                    email = de.Properties["mail"].Value.ToString();
                }
                else
                {
                    email = String.Empty;
                }

                // Same derivation as for mailboxes: the DC components of the DN joined by dots.
                domain = GetDomainFromLDAP(ldapPath);

                if (de.Properties.Contains("objectSid"))
                {
                    sid = Security.ConvertSidToStringSid((byte[])de.Properties["objectSid"].Value);
                }
                else
                {
                    sid = Security.GetAccountSid(String.IsNullOrEmpty(domain) ? logonName : domain + "\\" + logonName);
                }

                // Groups whose SID is in the well-known list are rejected, so they are never
                // expanded; this depends on _wellKnownSIDs having been filled by InitInstance.
                if (_wellKnownSIDs.Contains(sid))
                {
                    errorText = "Not allowed (built-in) group " + de.Path;
                    return null;
                }

                // RDN receives the logon name, or the cn for a dynamic list, not the relative DN
                // of the entry.
                GroupInfo groupInfo = new GroupInfo()
                {
                    RDN = logonName,
                    Alias = alias,
                    LDAPPath = ldapPath,
                    DisplayName = displayName,
                    EmailAddress = email,
                    GUID = guid,
                    SID = ((sid == null) ? String.Empty : sid),
                    DomainName = domain
                };

                errorText = String.Empty;

                return groupInfo;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetOneGroupFromAD" + ex.Message);
                errorText = "Failed to read group from AD " + de.Path + ". " + ex.Message;
                Trace.WriteLine("GetOneGroupFromAD >> " + ex.Message);
                return null;
            }
            finally
            {
                // Runs on every exit path, including the early returns and a failed bind.
                if (de != null)
                    de.Dispose();
                de = null;
            }


        }

        /// <summary>
        /// Applies the same checks and field mapping as the public overload to an entry the caller
        /// has already opened; it does not dispose de, which stays with the caller, such as
        /// TestADObject's using block.
        /// </summary>
        private static GroupInfo GetOneGroupFromAD(DirectoryEntry de, out string errorText)
        {
            try
            {
                string displayName = String.Empty;
                string logonName = String.Empty;
                string guid = String.Empty;
                string alias = String.Empty;
                string ldapPath = String.Empty;
                string email = String.Empty;
                string cn = String.Empty;
                string domain = String.Empty;
                string sid = String.Empty;
                bool maybeDynDL = false;

                if (de.Properties.Contains("cn"))
                {
                    cn = de.Properties["cn"].Value.ToString();
                    if (cn == null)
                        cn = String.Empty;
                }
                else
                {
                    errorText = "No cn property found for group " + de.Path;
                    return null;
                }

                if (de.Properties.Contains("displayName"))
                {
                    displayName = de.Properties["displayName"].Value.ToString();
                    if (displayName == null)
                        displayName = String.Empty;
                }
                else if (de.Properties.Contains("name"))
                {
                    displayName = de.Properties["name"].Value.ToString();
                }
                else
                {
                    displayName = de.Name;
                }

                if (de.Properties.Contains("objectClass"))
                {
                    // first test if group... is available:
                    //  top
                    //  group

                    bool bTop = false;
                    bool bGroup = false;
                    object[] typeChain = (object[])de.Properties["objectClass"].Value;
                    foreach (string className in typeChain)
                    {
                        switch (className)
                        {
                            case "top":
                                bTop = true;
                                break;
                            case "group":
                                bGroup = true;
                                break;
                            case "msExchDynamicDistributionList":
                                maybeDynDL = true;
                                break;
                        }
                    }
                    if (!(bTop && (bGroup || maybeDynDL)))
                    {
                        errorText = "Property objectClass is incorrect for group " + de.Path;
                        return null;
                    }
                }
                else
                {
                    errorText = "No objectClass property found for group " + de.Path;
                    return null;
                }

                if (de.Properties.Contains("sAMAccountName"))
                {
                    logonName = de.Properties["sAMAccountName"].Value.ToString();
                    if (logonName == null)
                        logonName = String.Empty;
                }
                else if (maybeDynDL)
                {
                    logonName = cn;
                }
                else
                {
                    errorText = "No sAMAccountName property found for group " + de.Path;
                    return null;
                }

                guid = GetGUIDFromLDAPObject(de);
                if (String.IsNullOrEmpty(guid))
                {
                    errorText = "No objectGUID property found for group " + de.Path;
                    return null;
                }

                if (de.Properties.Contains("mailNickname"))
                {
                    alias = de.Properties["mailNickname"].Value.ToString();
                }
                else
                {
                    alias = logonName;
                }

                ldapPath = de.Path;
                if (de.Properties.Contains("distinguishedName")) {
                    ldapPath = de.Properties["distinguishedName"].Value.ToString();
                }

                if (de.Properties.Contains("mail"))
                {
                    email = de.Properties["mail"].Value.ToString();
                }
                else
                {
                    email = String.Empty;
                }

                domain = GetDomainFromLDAP(ldapPath);

                if (de.Properties.Contains("objectSid"))
                {
                    sid = Security.ConvertSidToStringSid((byte[])de.Properties["objectSid"].Value);
                }
                else
                {
                    sid = Security.GetAccountSid(String.IsNullOrEmpty(domain) ? logonName : domain + "\\" + logonName);
                }

                // After this rejection TestADObject still returns true but with a null groupInfo,
                // and GetAllMembersFromAD then skips that member.
                if (_wellKnownSIDs.Contains(sid))
                {
                    errorText = "Not allowed (built-in) group " + de.Path;
                    return null;
                }

                GroupInfo groupInfo = new GroupInfo()
                {
                    RDN = logonName,
                    Alias = alias,
                    LDAPPath = ldapPath,
                    DisplayName = displayName,
                    EmailAddress = email,
                    GUID = guid,
                    SID = ((sid == null) ? String.Empty : sid),
                    DomainName = domain
                };

                errorText = String.Empty;

                return groupInfo;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetOneGroupFromAD >> " + ex.Message);
                errorText = "Failed to read group from AD " + de.Path + ". " + ex.Message;
                return null;
            }

        }

        /// <summary>
        /// Expands the group with the given SID under path into its mailbox users, recursing
        /// through nested groups. Returns a SID-keyed map, or null when the SID was already
        /// visited, no matching group was found, no member list could be read, or an exception
        /// occurred.
        /// </summary>
        public static Dictionary<string, MailboxInfo> GetAllMembersFromAD(string path, string sid, List<string> history)
        {
            try
            {
                // Check if spinning in endless loop by adding recursively
                if (history.Contains(sid))
                {
                    // history must not be null and is shared by the whole recursion, so a group
                    // met a second time, whether through a cycle or through two parents, is not
                    // expanded again.
                    return null;
                }
                else
                {
                    // The SID is recorded before searching, so even a SID that matches no group is
                    // not searched again.
                    history.Add(sid);
                }

                Dictionary<string, MailboxInfo> results = null;

                string objectClass = "group";
                string objectCategory = "Group";
                // The SID is first looked up as a group; only when that finds nothing is it
                // searched as a dynamic distribution list, with msExchDynamicDistributionList as
                // both category and class.
                List<XChild> childGroups = ADClass.SearchActiveDirectoryCompareSID(path, objectClass, objectCategory, sid);
                if (childGroups == null || (childGroups != null && childGroups.Count == 0))
                {
                    objectClass = "msExchDynamicDistributionList";
                    objectCategory = "msExchDynamicDistributionList";
                    List<XChild> childGroupsDyn = ADClass.SearchActiveDirectoryCompareSID(path, objectClass, objectCategory, sid);
                    if (childGroupsDyn != null && childGroupsDyn.Count > 0)
                    {
                        if (childGroups == null)
                        {
                            childGroups = new List<XChild>();
                        }

                        childGroups.AddRange(childGroupsDyn);
                    }
                }

                if (childGroups != null && childGroups.Count > 0)
                {
                    foreach (XChild childGroup in childGroups)
                    {
                        // This entry is used only for the trace message on failure;
                        // GetGroupMembersFromAD opens the path again itself.
                        using (DirectoryEntry de = new DirectoryEntry(childGroup.Path))
                        {
                            StringCollection sc = GetGroupMembersFromAD(childGroup.Path);
                            
                            if (sc != null)
                            {
                                // results is created only when a member list is read, so a group
                                // whose list could not be read adds nothing and the method can
                                // still return null.
                                if (results == null)
                                {
                                    results = new Dictionary<string, MailboxInfo>();
                                }

                                foreach (string member in sc)
                                {
                                    GroupInfo groupInfo = null;
                                    MailboxInfo mbxInfo = null;

                                    // Members that are neither a group nor a user object are
                                    // ignored, as are those TestADObject could not open.
                                    if (TestADObject(member, out groupInfo, out mbxInfo))
                                    {
                                        if (groupInfo != null)
                                        {
                                            // Nested groups are resolved by SID from the same
                                            // search root, sharing history; keys already present
                                            // win, so the first occurrence of a mailbox is kept.
                                            Dictionary<string, MailboxInfo> childResults = GetAllMembersFromAD(path, groupInfo.SID, history);
                                            if (childResults != null && childResults.Count > 0)
                                            {
                                                foreach (string key in childResults.Keys)
                                                {
                                                    if (!results.ContainsKey(key))
                                                    {
                                                        results.Add(key, childResults[key]);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Mailboxes are keyed by SID, so a user reached
                                            // through several groups appears once; an entry
                                            // rejected by GetOneMailboxFromADIntern arrives with a
                                            // null mbxInfo and is skipped.
                                            if (mbxInfo != null && !results.ContainsKey(mbxInfo.SID))
                                            {
                                                results.Add(mbxInfo.SID, mbxInfo);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Trace.WriteLine("GetMembersFromAD >> GetMembersFromAD >> Failed to list group members >> " + de.Path);
                            }
                        }
                    }
                }

                return results;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetMembersFromAD >> " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries the corrected path first and then the path exactly as given, returning the first
        /// entry that binds, or null when both fail.
        /// </summary>
        private static DirectoryEntry SafeOpenDirectoryEntry(string path)
        {
            string pathToOpen = String.Empty;

            try
            {
                pathToOpen = CorrectLDAPPath(path);

                DirectoryEntry entry = new DirectoryEntry(pathToOpen);
                // DirectoryEntry binds lazily; reading Name forces the bind, so a bad path fails
                // inside this try.
                string temp = entry.Name;
                return entry;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SafeOpenDirectoryEntry >> Failed to open object: "
                    + pathToOpen + System.Environment.NewLine + ex.Message);
            }

            try
            {
                // The fallback covers paths whose rewritten form does not bind.
                DirectoryEntry entry = new DirectoryEntry(path);
                string temp = entry.Name;
                return entry;
            }
            catch (Exception ex)
            {
                // perform extended error log
                Trace.WriteLine("SafeOpenDirectoryEntry >> Failed to open object: "
                    + path + System.Environment.NewLine + ex.Message);

                return null;
            }
        }
        

        private static string CorrectLDAPPath(string path)
        {
            try
            {
                if (path == null)
                    return String.Empty;

                if (path.Trim().Length == 0)
                    return String.Empty;

                // Searching an uppercased copy makes the CN= and OU= match case-insensitive; the
                // positions are then applied to the original, so its letter case is kept.
                string upperPath = path.ToUpper();
                // Potential positions where to split the path
                int cnpos = upperPath.IndexOf("CN=");
                int oupos = upperPath.IndexOf("OU=");
                // A path with neither marker, such as a bare server name or a DN made only of DC
                // parts, is returned untouched.
                if (cnpos < 0 && oupos < 0)
                {
                    return path;
                }
                else if (cnpos < 0)
                {
                    cnpos = oupos;
                }
                else if (oupos < cnpos && oupos >= 0)
                {
                    // Whichever of CN= and OU= comes first marks where the DN starts.
                    cnpos = oupos;
                }

                if (cnpos < 0)
                    cnpos = 0;

                string basepart = path.Substring(0, cnpos);
                string tailpart = path.Substring(cnpos);

                // Escape "/" in the object part unless it is already escaped
                if (tailpart.IndexOf("\\/") == -1)
                    tailpart = tailpart.Replace("/", "\\/");

                // Only a DN with nothing before it gets the base; the second branch trims trailing
                // slashes and then adds exactly one.
                if (String.IsNullOrEmpty(basepart))
                {
                    if (_baseLDAP.EndsWith(@"://"))
                        basepart = _baseLDAP;
                    else
                        basepart = _baseLDAP.TrimEnd(new char[] {'/'}) + "/";
                }

                return basepart + tailpart;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("CorrectLDAPPath >> " + ex.Message);
                // On an unexpected error the input is returned unchanged, and
                // SafeOpenDirectoryEntry then tries it as is.
                return path;
            }
        }

        /// <summary>
        /// Rebuilds, rather than extends, the list of SIDs that the group readers reject with a
        /// built-in error; every entry shares the S-1-5-32 prefix, and matching is exact string
        /// equality.
        /// </summary>
        private static void GetWellKnownSIDs()
        {
            _wellKnownSIDs = new List<string>();

            _wellKnownSIDs.Add("S-1-5-32-544");
            _wellKnownSIDs.Add("S-1-5-32-545");
            _wellKnownSIDs.Add("S-1-5-32-546");
            _wellKnownSIDs.Add("S-1-5-32-547");
            _wellKnownSIDs.Add("S-1-5-32-548");
            _wellKnownSIDs.Add("S-1-5-32-549");
            _wellKnownSIDs.Add("S-1-5-32-550");
            _wellKnownSIDs.Add("S-1-5-32-551");
            _wellKnownSIDs.Add("S-1-5-32-552");
            _wellKnownSIDs.Add("S-1-5-32-554");
            _wellKnownSIDs.Add("S-1-5-32-555");
            _wellKnownSIDs.Add("S-1-5-32-556");
            _wellKnownSIDs.Add("S-1-5-32-557");
            _wellKnownSIDs.Add("S-1-5-32-558");
            _wellKnownSIDs.Add("S-1-5-32-559");
            _wellKnownSIDs.Add("S-1-5-32-560");
            _wellKnownSIDs.Add("S-1-5-32-561");
            _wellKnownSIDs.Add("S-1-5-32-562");
        }

        /// <summary>
        /// Classifies the object at adPath and reads it as a group or as a mailbox user. It returns
        /// true when the class chain fits either kind, even if the read then fails and leaves the
        /// out value null, and false for other classes, a missing objectClass or any error. At most
        /// one out value is set.
        /// </summary>
        private static bool TestADObject(string adPath, out GroupInfo groupInfo, out MailboxInfo mbxInfo)
        {
            groupInfo = null;
            mbxInfo = null;
            string errorText;

            try
            {
                // The entry opened here is passed to the readers and disposed when the using block
                // ends, so they must not keep it.
                using (DirectoryEntry de = SafeOpenDirectoryEntry(adPath))
                {
                    if (de.Properties.Contains("objectClass"))
                    {
                        // first test if user... is available:
                        //  top
                        //  person
                        //  organizationalPerson
                        //  user

                        bool bTop = false;
                        bool bGroup = false;
                        bool bGroupDyn = false;
                        bool bUser = false;
                        bool bPerson = false;
                        bool bOrgPerson = false;
                        bool bComputer = false;

                        // Each known class name sets one flag; the decision below depends on which
                        // flags are set, not on their order.
                        object[] typeChain = (object[])de.Properties["objectClass"].Value;
                        foreach (string className in typeChain)
                        {
                            switch (className)
                            {
                                case "top":
                                    bTop = true;
                                    break;
                                case "group":
                                    bGroup = true;
                                    break;
                                case "msExchDynamicDistributionList":
                                    bGroupDyn = true;
                                    break;
                                case "user":
                                    bUser = true;
                                    break;
                                case "person":
                                    bPerson = true;
                                    break;
                                case "organizationalPerson":
                                    bOrgPerson = true;
                                    break;
                                case "computer":
                                    bComputer = true;
                                    break;
                            }
                        }

                        // Group is tested first, so an object carrying both group and user classes
                        // is treated as a group.
                        if (bTop && (bGroup || bGroupDyn))    // Group found
                        {
                            // errorText from the group read is discarded; a rejected group, for
                            // example a built-in one, comes back as true with a null groupInfo.
                            groupInfo = ADClass.GetOneGroupFromAD(de, out errorText);
                            return true;
                        }
                        else if (bTop && bUser && bPerson && bOrgPerson && !bComputer)  // mailbox found, a computer account is none
                        {
                            // errorText is only traced here; the caller sees just the null
                            // mbxInfo.
                            mbxInfo = GetOneMailboxFromADIntern(de, out errorText);
                            if (mbxInfo == null)
                            {
                                Trace.WriteLine("TestADObject >> Mailbox is invalid: " + adPath + " | " + errorText);
                            }
                            return true;
                        }
                        else
                        {
                            // Any other mix of classes, such as a contact or a container, is not
                            // expanded by this code.
                            return false;
                        }
                    }
                    else
                    {
                        Trace.WriteLine("TestADObject >> No objectClass property found for object: " + adPath);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TestADObject >> " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the member DNs of a static group from its member attribute, or, for a dynamic
        /// distribution list, the paths found by running its stored filter. An object that is
        /// neither gives an empty collection, and an exception gives null.
        /// </summary>
        public static System.Collections.Specialized.StringCollection GetGroupMembersFromAD(string adPath)
        {
            try
            {
                System.Collections.Specialized.StringCollection col = new System.Collections.Specialized.StringCollection();

                using (DirectoryEntry de = SafeOpenDirectoryEntry(adPath))
                {
                    // A static group is recognized by the presence of member; AD returns no member
                    // attribute for an empty group, so an empty static group falls through to the
                    // dynamic-list test.
                    if (de.Properties.Contains("member"))
                    {
                        List<string> memberList = GetAllMembersForGroup(de);

                        foreach (string entry in memberList)
                        {
                            col.Add(entry);
                        }
                    }
                    else if (IsQueryBasedGroup(de))
                    {
                        /* 1. Get the search base from Active Directory/Exchange
                         * 2. Get the filter from Active Directory/Exchange
                         * 3. Run the search
                         */

                        string search_base = String.Empty;
                        string dynamicFilter = String.Empty;
                        string newbase = _baseLDAP;

                        if (de.Properties.Contains("msexchdynamicdlbasedn"))
                        {
                            search_base = de.Properties["msexchdynamicdlbasedn"].Value.ToString();
                        }

                        if (de.Properties.Contains("msexchdynamicdlfilter"))
                        {
                            dynamicFilter = de.Properties["msexchdynamicdlfilter"].Value.ToString();
                        }

                        search_base = newbase + search_base;

                        List<XChild> res = SearchADQueryBasedGroupMembers(search_base, dynamicFilter);
                        string currentPath = String.Empty;
                        string tempPath = String.Empty;
                        if (res != null)
                        {
                            foreach (XChild result in res)
                            {
                                tempPath = (result.Path.IndexOf("\\/") == -1) ? TrimLDAPFromADPath(result.Path).Replace("/", "\\/") : TrimLDAPFromADPath(result.Path);
                                // The second TrimLDAPFromADPath call finds no prefix left and
                                // returns its input unchanged, so only lowercasing changes the
                                // value here, giving cn=a\/b,ou=x,dc=ad,dc=local in the example
                                // above.
                                currentPath = TrimLDAPFromADPath(tempPath).ToLower();

                                col.Add(currentPath);
                            }
                        }
                    }
                }

                return col;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetGroupMembersFromAD >> Error:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns every DN in the group's member attribute, switching to ranged retrieval when the
        /// loaded value count matches one of the two checked sizes; returns null on error.
        /// </summary>
        private static List<string> GetAllMembersForGroup(DirectoryEntry entry)
        {
            try
            {
                if (entry == null)
                {
                    throw new System.ArgumentNullException("entry");
                }

                List<string> members = new List<string>();

                if (entry.Properties["member"].Count == 1000 || entry.Properties["member"].Count == 1500)
                {
                    // If count is exactly 1000 or 1500, we are dealing with a range-based retrieval.
                    using (DirectorySearcher searcher = new DirectorySearcher(entry))
                    {
                        searcher.Filter = "(objectClass=*)";
                        uint step = 1000;  // Maximum range is 1500, we choose 1000
                        uint lowRange = 0;
                        // Ranges are inclusive, so the first request is member;range=0-999 and
                        // each later one moves up by step: 1000-1999, then 2000-2999, and so on.
                        uint highRange = lowRange + (step - 1);
                        bool isLastQuery = false;
                        bool unknownSize = false;

                        do
                        {
                            string attribRange;
                            // Once the size is unknown, the open-ended form N-* asks for
                            // everything from lowRange to the end.
                            if (!unknownSize)
                                attribRange = string.Format("member;range={0}-{1}", lowRange, highRange);
                            else
                                attribRange = string.Format("member;range={0}-*", lowRange);

                            searcher.PropertiesToLoad.Clear();
                            searcher.PropertiesToLoad.Add(attribRange);

                            // FindOne on an entry searcher with filter (objectClass=*) returns the
                            // group itself; it is assumed to return a result, since groupResult is not
                            // checked for null.
                            SearchResult groupResult = searcher.FindOne();

                            // The server names the returned attribute after the range it actually
                            // sent, and for the final block it answers with N-* instead of the
                            // requested N-M, so this lookup misses and the loop switches to an
                            // open-ended request. For 2300 members: 0-999 and 1000-1999 match,
                            // 2000-2999 misses, and 2000-* then returns the last 300 and ends the
                            // loop.
                            if (groupResult.Properties.Contains(attribRange))
                            {
                                foreach (var directoryMember in groupResult.Properties[attribRange])
                                {
                                    // Only string values are kept, and member values come back as
                                    // DN strings.
                                    if (directoryMember.GetType().Equals(typeof(string)))
                                    {
                                        members.Add((string)directoryMember);
                                    }
                                }

                                if (unknownSize == true)
                                    isLastQuery = true;
                            }
                            else
                            {
                                unknownSize = true;
                            }

                            // lowRange is not advanced after a miss, so the open-ended query
                            // restarts at the block that missed.
                            if (unknownSize == false)
                            {
                                lowRange = highRange + 1;
                                highRange = lowRange + (step - 1);
                            }
                        } while (!isLastQuery);

                        return members;
                    }
                }
                else
                {
                    // This is a standard group -- we can retrieve all members at once.
                    foreach (string entryString in entry.Properties["member"])
                        members.Add(entryString);

                    return members;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetAllMembersForGroup >> " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs a dynamic list's stored filter, unchanged, under filterPath and returns the hits as
        /// XChild items typed as group, user or object; returns null when the bind or search fails,
        /// and a hit missing cn or name is dropped.
        /// </summary>
        public static List<XChild> SearchADQueryBasedGroupMembers(string filterPath, string filterQuery)
        {
            try
            {
                List<XChild> collection = new List<XChild>();

                using (DirectoryEntry entry = new DirectoryEntry(filterPath))
                {
                    using (DirectorySearcher mySearcher = new DirectorySearcher())
                    {
                        Trace.WriteLine("SearchADQueryBasedGroupMembers >> filterPath: " + filterPath);
                        Trace.WriteLine("SearchADQueryBasedGroupMembers >> filterQuery: " + filterQuery);
                        mySearcher.SearchRoot = entry;

                        mySearcher.SearchScope = SearchScope.Subtree;
                        mySearcher.PropertiesToLoad.Add("cn");
                        mySearcher.PageSize = 100;

                        mySearcher.PropertiesToLoad.Add("name");
                        mySearcher.PropertiesToLoad.Add("objectClass");
                        mySearcher.PropertiesToLoad.Add("displayName");
                        mySearcher.Filter = filterQuery;

                        // Write values to the trace listener.
                        Trace.WriteLine("SearchADQueryBasedGroupMembers >> Search base: " + filterPath);
                        Trace.WriteLine("SearchADQueryBasedGroupMembers >> Search for: " + filterQuery);

                        using SearchResultCollection res = mySearcher.FindAll();

                        // Write values to the trace listener.
                        Trace.WriteLine("SearchADQueryBasedGroupMembers >> Hit count: " + res.Count);

                        foreach (SearchResult result in res)
                        {
                            XObjectTypes objectType = XObjectTypes.User;

                            try
                            {
                                // container stays false for every hit; only the object type
                                // varies.
                                bool container = false;

                                string cn = result.Properties["cn"][0].ToString();
                                string name = result.Properties["name"][0].ToString();
                                string dispName = cn;
                                if (result.Properties.Contains("displayName"))
                                {
                                    dispName = result.Properties["displayName"][0].ToString();
                                }

                                ResultPropertyValueCollection oclass = result.Properties["objectClass"];
                                // Unlike SearchActiveDirectory, dynamic lists count as groups here
                                // and there is no computer branch, so a computer hit is typed User
                                // because it also carries the user class.
                                if (oclass.Contains("group") || oclass.Contains("msExchDynamicDistributionList"))
                                {
                                    objectType = XObjectTypes.Group;
                                }
                                else if (oclass.Contains("user") || oclass.Contains("person"))
                                {
                                    objectType = XObjectTypes.User;
                                }
                                else
                                {
                                    objectType = XObjectTypes.Object;
                                }

                                XChild item = new XChild(name, cn, result.Path, objectType, container);
                                item.DisplayName = dispName;

                                collection.Add(item);
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine("SearchADQueryBasedGroupMembers >> " + ex);
                            }
                        }
                    }
                }

                return collection;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SearchADQueryBasedGroupMembers >> " + ex);
                return null;
            }
        }

        /// <summary>
        /// Turns the DC components of a DN into a dotted domain name: CN=G,OU=X,DC=ad,DC=local
        /// gives ad.local. Because the search is for the comma form, only DC= parts that follow
        /// another component are used; without ,DC= the result is empty.
        /// </summary>
        private static string GetDomainFromLDAP(string ldap)
        {
            try
            {
                string domain = String.Empty;

                /* Search for ",DC=" string to remark
                 * the start domain component
                 * The character "," is an escape character of the query 
                 * and is therefore a reliable query  */

                int iStart = ldap.IndexOf(",DC=");
                if (iStart > -1)
                {
                    // +1 skips the comma and leaves DC=ad,DC=local; stripping the prefix and then
                    // replacing ,DC= with a dot gives ad.local.
                    domain = ldap.Substring(iStart + 1);
                }
                else
                {
                    return String.Empty;
                }

                // Strip Domain header string "DC="
                domain = domain.Substring("DC=".Length);

                // Convert to real domainname
                domain = domain.Replace(",DC=", ".");

                return domain;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetDomainFromLDAP >> " + ex.Message);
                return String.Empty;
            }
        }

        /// <summary>
        /// Writes each byte of the binary objectGUID as two uppercase hex digits in storage order,
        /// so the bytes 0A and FF give 0AFF and a 16-byte GUID gives 32 characters.
        /// </summary>
        private static string ConvertGUIDToHEX(object val)
        {
            System.Array arr = (System.Array)val;
            StringBuilder sb = new StringBuilder();
            foreach (Byte b in arr)
            {
                // Convert the binary value to hex representation
                sb.Append(b.ToString("X").PadLeft(2, '0'));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns empty when objectGUID is absent, and the group readers treat that as a
        /// rejection.
        /// </summary>
        private static string GetGUIDFromLDAPObject(DirectoryEntry entry)
        {
            string guid = String.Empty;

            if (entry.Properties.Contains("objectGUID"))
            {
                guid = ConvertGUIDToHEX(entry.Properties["objectGUID"].Value);
            }
            else
            {
                guid = String.Empty;
            }

            return guid;
        }

        /// <summary>
        /// True only when objectClass holds both top and msExchDynamicDistributionList; a missing
        /// objectClass or any error gives false.
        /// </summary>
        private static bool IsQueryBasedGroup(DirectoryEntry de)
        {
            try
            {
                if (de.Properties.Contains("objectClass"))
                {
                    // first test if dyn group... is available

                    bool bTop = false;
                    bool maybeDynDL = false;

                    object[] typeChain = (object[])de.Properties["objectClass"].Value;
                    foreach (string className in typeChain)
                    {
                        switch (className)
                        {
                            case "top":
                                bTop = true;
                                break;
                            case "msExchDynamicDistributionList":
                                maybeDynDL = true;
                                break;
                        }
                    }
                    if (bTop && maybeDynDL)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("IsQueryBasedGroup" + ex);
                return false;
            }
        }

        private static string TrimLDAPFromADPath(string adPath)
        {
            try
            {
                string cPath = adPath;
                string upperPath = adPath.ToUpper();

                if (String.IsNullOrEmpty(adPath))
                    return String.Empty;

                // StartsWith is called with ignoreCase true and the invariant culture, so the
                // scheme matches in any letter case.
                if (upperPath.StartsWith("LDAP://", true, CultureInfo.InvariantCulture) || upperPath.StartsWith("GC:", true, CultureInfo.InvariantCulture))
                {
                    // Minimum position by identifying the first common
                    // string by LDAP quries for CN (common name) or OU (organizational unit)

                    int cutStart = upperPath.IndexOf("CN=");
                    int ouStart = upperPath.IndexOf("OU=");
                    if (cutStart < 0)
                    {
                        cutStart = ouStart;
                    }
                    else if (ouStart < cutStart && ouStart >= 0)
                    {
                        cutStart = ouStart;
                    }

                    if (cutStart < 0)
                    {
                        // in case nothing found, we will start right after the
                        // startup string

                        if (upperPath.StartsWith("LDAP://", true, CultureInfo.InvariantCulture))
                            cutStart = upperPath.IndexOf("LDAP://") + 7;
                        else
                            cutStart = upperPath.IndexOf("GC://") + 5;
                    }
                    
                    cPath = adPath.Substring(cutStart);
                }

                return cPath;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TrimLDAPFromADPath >> EXCEPTION: " + ex);
                Trace.WriteLine("TrimLDAPFromADPath >> Failing string: " + adPath);
                return String.Empty;
            }
        }

        /// <summary>
        /// Filled by GetWellKnownSIDs during construction, and null until InitInstance runs.
        /// </summary>
        private static List<string> _wellKnownSIDs = null;

        /// <summary>
        /// Holds only the scheme with no server, so prefixed DNs bind to the domain found from the
        /// current logon.
        /// </summary>
        private static string _baseLDAP = @"LDAP://";

        /// <summary>
        /// Set by Init to the RootDSE defaultNamingContext, or to empty when that read fails.
        /// </summary>
        private static string _defaultDomain = String.Empty;

        // Singleton Instance:
        private static volatile ADClass _this = null;
    }
}
