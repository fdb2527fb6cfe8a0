/*
 * Turns a raw header address string into a Recipient with a display name and an email address. The
 * same class is also the plain record that Recipients and RecipientsDB pass around with an Id and
 * a RecipientType. GetRecipientFromAddress tries fixed forms in order: undisclosed markers, an
 * empty "<>", "name <email>" and "name (email)". Anything else goes to ResolveAddress, which
 * classifies it with GetAddressType. Text starting with "IMCEA" has that prefix cut off by
 * GetExtendedAddress before it is stored as the address.
 */
using PAMPostProcessAssembly;
using System;
using System.Diagnostics;
using System.DirectoryServices;

namespace JalvaTo
{
    public class Recipient
    {
        public long Id { get; set; }
        public RecipientType Type { get; set; }
        public string RecipName { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// Used as both the display name and the address whenever any undisclosed marker is found,
        /// so every undisclosed form ends up as this one value.
        /// </summary>
        public static readonly string UNDISCLOSED = "undisclosed-recipients";
        public static readonly string UNDISCLOSED_FRENCH = "=?ISO-8859-1?Q?Destinataires_non_r=E9v=E9l=E9s:?=";
        /// <summary>
        /// Lower-cased once here because it is compared against input that is also lower-cased.
        /// </summary>
        public static readonly string UNDISCLOSED_FRENCH2 = "Destinataires_non_révélés".ToLower();
        public static readonly string UNDEFINED = "undefined";

        /// <summary>
        /// Builds an entry that only links a stored recipient Id to a role; RecipName and Address
        /// stay null.
        /// </summary>
        public Recipient(long id, RecipientType type)
        {
            Id = id;
            Type = type;
        }

        public Recipient(string recipName, string address)
        {
            RecipName = recipName;
            Address = address;
        }

        /// <summary>
        /// Chains to the name/address constructor and then sets the Id, matching one row of the
        /// recipients table as FindAllRecipients reads it.
        /// </summary>
        public Recipient(long id, string recipName, string address)
            : this (recipName, address)
        {
            Id = id;
        }

        /// <summary>
        /// Lets a caller create an instance just to call GetRecipientFromAddress, which reads no
        /// instance state.
        /// </summary>
        public Recipient()
        {

        }

        /// <summary>
        /// Returns a new Recipient on every path and never null. For null or empty input, name and
        /// address are empty and Id and Type keep their defaults. An exception during parsing is
        /// caught, and both fields then fall back to the raw address.
        /// </summary>
        public Recipient GetRecipientFromAddress(string address)
        {
            Recipient recipient = new Recipient(String.Empty, String.Empty);

            if (String.IsNullOrEmpty(address))
                return recipient;

            string strDisplayName = String.Empty;
            string strEmail = String.Empty;

            // The undisclosed checks run before the bracket branches, so text holding an
            // undisclosed marker is never split into name and email, whatever brackets it
            // contains.
            try
            {
                // The English and the French undisclosed texts head the if/else chain.
                if (address.ToLower().Contains(UNDISCLOSED))
                    strDisplayName = strEmail = UNDISCLOSED;

                else if (address.ToLower().Contains(UNDISCLOSED_FRENCH.ToLower()) || address.ToLower().Contains(UNDISCLOSED_FRENCH2))
                    strDisplayName = strEmail = UNDISCLOSED;

                else if (address.Trim().Equals("<>"))
                    strDisplayName = strEmail = UNDEFINED;

                else if (address.Contains("<") && address.Contains(">"))
                {
                    // Here we expect text in form "displayName <email address>", e.g. "First Last <firstlast@someemail.com>".
                    // Extract displayName and email address.
                    int startIndex = address.LastIndexOf('<') + 1;
                    int endIndex = address.LastIndexOf('>');

                    strDisplayName = address.Substring(0, startIndex - 1);
                    // A name made only of blanks and double-quote characters is treated as
                    // missing.
                    if (strDisplayName.Trim().Trim(new char[] { '"' }).Length == 0)
                        strDisplayName = string.Empty;

                    strEmail = address.Substring(startIndex, endIndex - startIndex).Trim();

                    // For "Name <>" the email falls back to the display name, which is trimmed at
                    // the end.
                    if (String.IsNullOrEmpty(strEmail))
                        strEmail = strDisplayName;
                }
                else if (address.Contains("(") && address.Contains(")") && address.Contains("@"))
                {
                    // Here we expect text in form "displayName (email address)", e.g. "First Last (firstlast@someemail.com)".
                    // Extract displayName and email address.
                    int startIndex = address.LastIndexOf('(') + 1;
                    // Reached only when the text has no angle-bracket pair and contains '@'. The
                    // parsing mirrors the angle-bracket branch.
                    int endIndex = address.LastIndexOf(')');

                    strDisplayName = address.Substring(0, startIndex - 1);
                    if (strDisplayName.Trim().Trim(new char[] { '"' }).Length == 0)
                        strDisplayName = string.Empty;

                    strEmail = address.Substring(startIndex, endIndex - startIndex).Trim();

                    if (String.IsNullOrEmpty(strEmail))
                        strEmail = strDisplayName;
                }
                else
                {
                    // Resolve SMTP address. This method can resolve IMCEA, SMTP and DN addresses.
                    Recipient recipResolved = ResolveAddress(address);
                    if (recipResolved != null)
                    {
                        strDisplayName = recipResolved.RecipName;
                        strEmail = recipResolved.Address;
                        Trace.WriteLine(string.Format("SMTP address has been resolved. DisplayName = '{0}', Email = '{1}'. ", strDisplayName, strEmail));
                        PostProcessBase.Log.Info(string.Format("SMTP address has been resolved. DisplayName = '{0}', Email = '{1}'. ", strDisplayName, strEmail));
                    }
                    else
                        strDisplayName = strEmail = address;  // fallback
                }
            }
            catch (Exception exp)
            {
                // Logs whatever name and email were set before the failure; they may still be
                // empty.
                Trace.WriteLine(string.Format("Error while trying get recipient from address. DisplayName = '{0}', Email = '{1}'. ", strDisplayName, strEmail));
                Trace.WriteLine(string.Format("Exception message: {0}", exp.Message));
                Trace.WriteLine(string.Format("Exception stack trace: {0}", exp.StackTrace));

                PostProcessBase.Log.Error(string.Format("Error while trying get recipient from address. DisplayName = '{0}', Email = '{1}'. ", strDisplayName, strEmail));
                PostProcessBase.Log.Error(string.Format("Exception message: {0}", exp.Message));
                PostProcessBase.Log.Error(string.Format("Exception stack trace: {0}", exp.StackTrace));
                
                strDisplayName = strEmail = address; // fallback
            }

            recipient.RecipName = !string.IsNullOrEmpty(strDisplayName) ? strDisplayName.Trim() : string.Empty;
            recipient.Address = !string.IsNullOrEmpty(strEmail) ? strEmail.Trim() : string.Empty;

            // Strips the prefix when a bracketed or parenthesised address starts with it. On the
            // resolved IMCEA path the prefix is already gone, so this fires again only if the
            // remainder also starts with it.
            if (recipient.Address.StartsWith("IMCEA"))
                recipient.Address = GetExtendedAddress(recipient.Address);

            return recipient;
        }

        /// <summary>
        /// Returns null only for SMTP, which makes the caller use its own fallback. IMCEA keeps the
        /// full text as the name and the stripped text as the address. EX, DN and UNKNOWN use the
        /// unchanged text for both.
        /// </summary>
        private Recipient ResolveAddress(string address)
        {
            AddressType addressType = GetAddressType(address);

            if (addressType == AddressType.IMCEA)
            {
                return new Recipient(address, GetExtendedAddress(address));
            }
            else if (addressType == AddressType.UNKNOWN
                || addressType == AddressType.EX
                || addressType == AddressType.DN)
            {
                return new Recipient(address, address);
            }

            return null;
        }

        /// <summary>
        /// Order matters: text starting with the case-sensitive "IMCEA" prefix is IMCEA even if it
        /// contains '@', and '@' wins over the case-insensitive "/O=" plus "/CN" test for EX.
        /// Anything else, such as a bare account name, is DN.
        /// </summary>
        public static AddressType GetAddressType(string address)
        {
            if (string.IsNullOrEmpty(address))
                return AddressType.UNKNOWN;

            if (address.StartsWith("IMCEA"))
                return AddressType.IMCEA;
            else if (address.Contains("@"))
                return AddressType.SMTP;
            else if ((address.ToUpper().Contains("/O=") && address.ToUpper().Contains("/CN")))
                return AddressType.EX;
            else
                return AddressType.DN;
        }

        /// <summary>
        /// Removes the five-character prefix, so "IMCEAEX-abc" becomes "EX-abc". Null, empty or
        /// unprefixed text is returned unchanged.
        /// </summary>
        private string GetExtendedAddress(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            else if (!text.StartsWith("IMCEA"))
                return text;
            else
                return text.Substring(5);
        }
    }
}
