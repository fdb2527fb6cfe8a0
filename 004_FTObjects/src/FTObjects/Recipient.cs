/*
 * Holds one message party's display name, address, role and address kind, all fixed at
 * construction, where the text is normalized. Parse splits a raw string, such as a name followed
 * by an address in angle brackets, and hands the parts to the main constructor as an SMTP
 * recipient. For SMTP, the constructor can recover a name from parentheses, rewrites " at " to "@"
 * and lower-cases the address. For every kind, it decodes encoded words in the name through
 * EncodeRFC2047 and strips surrounding quotes. ToString renders the result back as text.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace FTObjects
{
    /// <summary>
    /// Object holding basic information of a recipient.
    /// </summary>
    [Serializable()]
    public class Recipient
    {
        /// <summary>
        /// Name, address and both kinds have getters only, so the constructor is the one place
        /// where they are set.
        /// </summary>
        private string _displayName = string.Empty;
        /// <summary>
        /// Display name of the recipient
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
        }

        private string _address = string.Empty;
        /// <summary>
        /// Address of the recipient.
        /// </summary>
        public string Address
        {
            get { return _address; }
        }


        private RecipientType _type = RecipientType.UNKNOWN;
        public RecipientType Type
        {
            get { return _type; }
        }

        private RecipientAddressType _addressType = RecipientAddressType.UNKNOWN;
        public RecipientAddressType AddressType
        {
            get { return _addressType; }
        }


        /// <summary>
        /// Chains to the full constructor with an empty address and UNKNOWN kinds, so no SMTP
        /// handling runs.
        /// </summary>
        public Recipient() : this(string.Empty) { }

        public Recipient(string displayName) : this(displayName, string.Empty, RecipientType.UNKNOWN, RecipientAddressType.UNKNOWN) { }

        /// <summary>
        /// Normalizes in a fixed order: SMTP address handling, then decoding of encoded words, then
        /// quote stripping, then removal of a trailing " (address)" from the name. That last step
        /// works on the lower-cased address and the already decoded, unquoted name.
        /// </summary>
        public Recipient(string displayName, string address, RecipientType type, RecipientAddressType addressType)
        {
            // Nulls become empty strings so the string calls below cannot throw.
            if (displayName == null)
                displayName = string.Empty;
            if (address == null)
                address = string.Empty;

            _type = type;
            _addressType = addressType;

            _displayName = displayName;
            if (_addressType == RecipientAddressType.SMTP)
            {
                if (string.IsNullOrEmpty(_displayName))
                {
                    //attempt to capture displayName from smtpaddress encapsulated in ()
                    int indexLP = address.IndexOf("(");
                    int indexRP = indexLP >= 0 ? address.IndexOf(")", indexLP) : -1;
                    // Needs a '(' after position 0 and a ')' after it. For example, "a@b (Sales)"
                    // gives the name "Sales" and the address "a@b"; a '(' at position 0 is
                    // ignored.
                    if (indexLP > 0 && indexRP > 0)
                    {
                        _displayName = address.Substring(indexLP + 1, indexRP - indexLP - 1);
                        address = address.Substring(0, indexLP).Trim();
                    }
                }

                // " at " is replaced only in an address with no '@', and then every occurrence is
                // replaced.
                if (!address.Contains("@") && address.Contains(" at "))
                {
                    address = address.Replace(" at ", "@");
                }
                // Only SMTP addresses are lower-cased; other kinds keep their text as given.
                _address = address.ToLower();
            }
            else
            {
                _address = address;
            }

            // Decodes only when both "=?" and "?=" appear, passing true so that underscores become
            // spaces.
            if (_displayName.Contains("=?") && _displayName.Contains("?="))
            {
                _displayName = EncodeRFC2047(_displayName, true);
            }
            // Trim removes every leading and trailing quote, so "''x''" becomes "x".
            if (_displayName.StartsWith("'") && _displayName.EndsWith("'"))
            {
                _displayName = _displayName.Trim(new char[] {'\''});
            }
            if (_displayName.StartsWith("\"") && _displayName.EndsWith("\""))
            {
                _displayName = _displayName.Trim(new char[] {'"'});
            }

            //fix display name if contains address at the end
            if (AddressType == RecipientAddressType.SMTP && !string.IsNullOrEmpty(_displayName))
            {
                // Compared ignoring case; for example, the name "Sales (a@b)" with the address
                // "a@b" is cut to "Sales".
                string startString = string.Format(" ({0})", _address);
                if (_displayName.EndsWith(startString, StringComparison.OrdinalIgnoreCase))
                {
                    _displayName = _displayName.Substring(0, _displayName.Length - startString.Length);
                }
            }
        }

        #region MIME Encoding methods

        /// <summary>
        /// Walks the text from left to right. Each complete "=?charset?encoding?text?=" word at the
        /// start of the remaining text is decoded, and plain text between words is copied, with
        /// pieces joined by single spaces. When replaceUnderScore is set, underscores become spaces
        /// at the end.
        /// </summary>
        public static string EncodeRFC2047(string adr, bool replaceUnderScore)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Holds the length from the previous pass. If a pass leaves the trimmed text at
                // the same length, nothing was consumed, as when "=?" opens an unfinished word at
                // position 0, and the loop stops by throwing.
                int size = -1;
                while (!string.IsNullOrEmpty(adr))
                {
                    adr = adr.Trim();

                    //avoid infinite loop here ...
                    if (size == adr.Length)
                    {
                        throw new Exception("Failed to parse field >> " + adr);
                    }
                    size = adr.Length;

                    // These four indexes mark "=?", the two inner '?' and the closing "?=". Each
                    // search starts after the previous mark, and a missing mark leaves all later
                    // ones at -1.
                    int offset = adr.IndexOf("=?");
                    int charsetEnd = offset >= 0 ? adr.IndexOf("?", offset + 2) : -1;
                    int encodingEnd = charsetEnd >= 0 ? adr.IndexOf("?", charsetEnd + 1) : -1;
                    int wordEnd = encodingEnd >= 0 ? adr.IndexOf("?=", encodingEnd + 1) : -1;
                    if (offset == 0 && wordEnd >= 0)
                    {
                        string mimepart = adr.Substring(offset, wordEnd - offset + 2);
                        for (int i = 0; i < 2; i++)
                        {
                            try
                            {
                                // Takes as the decoded text the Name of a
                                // System.Net.Mail.Attachment created with the encoded word as its
                                // name.
                                string decoded = System.Net.Mail.Attachment.CreateAttachmentFromString(string.Empty, mimepart).Name;
                                // Adds a separating space unless the output already ends with one.
                                if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                                    sb.Append(" ");
                                // A decoded name that contains a comma is wrapped in double
                                // quotes, so the comma stays inside one quoted name.
                                if (decoded.Contains(",") && !decoded.StartsWith("\""))
                                    decoded = "\"" + decoded + "\"";
                                sb.Append(decoded);
                                // Setting i to 2 ends the retry loop after a success.
                                i = 2;
                            }
                            //caused by "unknown character set"
                            catch (ArgumentException)
                            {
                                // On the first failure, the charset is replaced with us-ascii and
                                // decoding is tried once more; for example, "=?x?Q?abc?=" becomes
                                // "=?us-ascii?Q?abc?=". A second failure leaves the word out of
                                // the output.
                                if (i == 0)
                                {
                                    int pos = mimepart.IndexOf("?", 2);
                                    if (pos > 0)
                                    {
                                        mimepart = "=?us-ascii?" + mimepart.Remove(0, pos + 1);
                                    }
                                }
                            }
                        }
                        // Continues after the closing "?=".
                        adr = adr.Substring(wordEnd + 2);
                    }
                    else if (offset == -1)
                    {
                        // No encoded word is left, so the rest is copied and the loop ends.
                        if (sb.Length > 0)
                            sb.Append(" ");
                        sb.Append(adr);
                        adr = null;
                    }
                    else
                    {
                        if (sb.Length > 0)
                            sb.Append(" ");
                        // Copies the plain text before the next "=?", so the following pass starts
                        // at the encoded word.
                        sb.Append(adr.Substring(0, offset));
                        adr = adr.Substring(offset);
                    }
                }
                string decadr = sb.ToString();
                if (replaceUnderScore)
                {
                    //REPLACE ALL UNDERSCORE to SPACE, otherwise .NET convert %3f to _ automatically
                    decadr = decadr.Replace("_", " ");
                    // This is a single pass, so a run of four spaces becomes two, not one.
                    decadr = decadr.Replace("  ", " ");
                }
                return decadr;
            }
            catch (Exception exception)
            {
                //ignore errors, return original address
                Trace.WriteLine("Failed to encode display name >> " + exception.Message);
                return adr;
            }
        }
        #endregion

        /// <summary>
        /// For SMTP, returns "Name &lt;address&gt;" unless the name is empty or equals the address
        /// ignoring case, in which case it returns only the address. Other kinds return only the
        /// display name, which may be empty.
        /// </summary>
        public override string ToString()
        {

            if (AddressType == RecipientAddressType.SMTP)
            {
                if (!string.IsNullOrEmpty(_displayName) && (string.Compare(_displayName, _address, true) != 0))
                    return string.Format("{0} <{1}>", _displayName, _address);
                else
                    return _address;
            }
            else
            {
                return _displayName;
            }
        }
        
        /// <summary>
        /// Splits one raw string into a name and an address, and always builds an SMTP recipient
        /// with the given role.
        /// </summary>
        public static Recipient Parse(string smtpaddress, RecipientType recipientType)
        {
            // smtpaddress must not be null, because it is trimmed first.
            smtpaddress = smtpaddress.Trim();
            // TrimEnd removes every trailing semicolon, not just one.
            if (smtpaddress.EndsWith(";"))
            {
                smtpaddress = smtpaddress.TrimEnd(new[] { ';' });
            }

            //SPECIAL HANDLING FOR CALENDAR UNREGISTERED USERS 
            int byWayOfIndex = smtpaddress.IndexOf("(by way of ");
            // Cuts off "(by way of " and everything after it, but only when it is not at the very
            // start.
            if (byWayOfIndex > 0)
                smtpaddress = smtpaddress.Remove(byWayOfIndex);

            string displayName = string.Empty;
            string address = string.Empty;

            // Search for the last open bracket
            int indexAddressBoundary = smtpaddress.LastIndexOf('<');
            // Uses the last '<' and the first '>' after it. With no '<', the index is -1 and the
            // else branch takes the whole string. A '<' at the very end searches from the string's
            // length, finds nothing and does not throw.
            int indexAddressEnd = smtpaddress.IndexOf('>', indexAddressBoundary + 1);

            //in case email is sent via resource's mailbox
            //in case email was sent to DL with member open its content
            if (indexAddressBoundary > -1 && indexAddressEnd > -1)
            {
                // Name is on the left side of the boundary open bracket
                if (indexAddressBoundary > 0)
                {
                    displayName = smtpaddress.Substring(0, indexAddressBoundary);
                }
                else if (indexAddressEnd < smtpaddress.Length)
                {
                    // Reached when '<' is the first character: the text after '>' becomes the
                    // name, so "<a@b> Sales" gives "Sales" after trimming.
                    displayName = smtpaddress.Substring(indexAddressEnd + 1);
                }

                // Takes the text between the brackets. For example, '"Sales" <smtp:a@b>' gives the
                // name '"Sales" ' and the address "smtp:a@b", which are later cleaned to "Sales"
                // and "a@b".
                address = smtpaddress.Substring(indexAddressBoundary + 1, indexAddressEnd - indexAddressBoundary - 1);
                if (address.EndsWith(">"))
                {
                    address = address.Remove(address.Length - 1);
                }
            }
            else
            {
                address = smtpaddress;
            }
            if (!string.IsNullOrEmpty(displayName))
            {
                // Removes spaces and double quotes from both ends of the name.
                displayName = displayName.Trim(new char[] { ' ', '"' });
            }

            if (!string.IsNullOrEmpty(address))
            {
                // The "smtp:" prefix is removed only when it is in lower case.
                address = address.Trim();
                // Remove the smpt prefix
                if (address.StartsWith("smtp:"))
                    address = address.Remove(0, 5);
            }
            // The constructor then applies its SMTP normalization, such as lower-casing the
            // address.
            return new Recipient(displayName, address, recipientType, RecipientAddressType.SMTP);
        }
    }
}
