/*
 * Converts between account names, binary SIDs and SID strings through Windows API calls in
 * advapi32 and kernel32. GetAccountSid looks up an account's SID with the usual two-call size
 * query and returns its string form. ConvertSidToStringSid and ConvertStringSidToByte convert
 * between the binary and string forms, copying each unmanaged result into a managed string or
 * array.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace PostProcessRecipients
{
    static class Security
    {
        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Numbered from 1 upward in declaration order to match the values LookupAccountName writes
        /// to peUse.
        /// </summary>
        enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// CharSet.Auto selects the Unicode form of each function on current Windows, which is why
        /// PtrToStringAuto is used to read the returned strings.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountName
        (
            string lpSystemName,
            string lpAccountName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
            ref uint cbSid,
            StringBuilder ReferencedDomainName,
            ref uint cchReferencedDomainName,
            out SID_NAME_USE peUse
        );
        
        [System.Runtime.InteropServices.DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid(
          [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]
          byte[] pSID,
          out IntPtr ptrSid);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertStringSidToSid(string StringSid, out IntPtr ptrSid);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        static extern int GetLengthSid(IntPtr pSID);

        /// <summary>
        /// Returns the SID string for an account name, or null when the lookup or conversion fails.
        /// The first call passes a null buffer with size 0, which fails with
        /// ERROR_INSUFFICIENT_BUFFER and reports the sizes needed; the second call uses buffers of
        /// those sizes. Any other error on the first call goes straight to null.
        /// </summary>
        public static string GetAccountSid(string accountName)
        {
            byte[] Sid =  null;
            uint cbSid = 0;
            StringBuilder ReferencedDomainName = new StringBuilder();
            // Starts at the builder's default capacity; the first call overwrites it with the
            // length needed.
            uint cchReferencedDomainName = (uint)ReferencedDomainName.Capacity;
            SID_NAME_USE peUse;
            int errorCode = 0;

            // Initial call so we have the cbSID and cchReferencedDomainName values

            if (!LookupAccountName(
                    null,
                    accountName,
                    Sid,
                    ref cbSid,
                    ReferencedDomainName,
                    ref cchReferencedDomainName,
                    out peUse))
            {
                errorCode = Marshal.GetLastWin32Error();
                if (errorCode == ERROR_INSUFFICIENT_BUFFER)
                {
                    // We now know the sizes needed for the cbSID 
                    // and cchReferenceDomainName then we allocate the memory

                    Sid = new byte[cbSid];
                    ReferencedDomainName.EnsureCapacity((int)cchReferencedDomainName);
                    errorCode = NO_ERROR;

                    // Now make the call with the correct sizes.

                    if (!LookupAccountName(
                        null,
                        accountName,
                        Sid,
                        ref cbSid,
                        ReferencedDomainName,
                        ref cchReferencedDomainName,
                        out peUse))
                    {
                        errorCode = Marshal.GetLastWin32Error();
                    }
                }
            }

            if (errorCode == NO_ERROR)
            {
                // The string buffer is allocated by the API and released with LocalFree once
                // copied into a managed string.
                if ( ConvertSidToStringSid(Sid, out IntPtr ptrSid) )
                {
                    string s = Marshal.PtrToStringAuto(ptrSid);
                    LocalFree(ptrSid);
                    return s;
                }

            }            

            return null;
        }

        /// <summary>
        /// Does the same conversion for a SID already in binary form, but failure gives an empty
        /// string instead of null.
        /// </summary>
        public static string ConvertSidToStringSid(byte[] pSID)
        {
            if (ConvertSidToStringSid(pSID, out IntPtr ptrSid))
            {
                string s = Marshal.PtrToStringAuto(ptrSid);
                LocalFree(ptrSid);
                return s;
            }

            return string.Empty;
        }

        /// <summary>
        /// Copies the binary SID out of the unmanaged buffer; its length comes from GetLengthSid
        /// because the string form says nothing about byte size. A string that is no SID throws.
        /// </summary>
        public static byte[] ConvertStringSidToByte(string sid)
        {
            byte[] sidBytes = null;
            IntPtr sidPointer = new IntPtr(0);
            if (!ConvertStringSidToSid(sid, out sidPointer))
                throw new ArgumentException("The SID is not valid: " + sid);
            Int32 len = Security.GetLengthSid(sidPointer);
            sidBytes = new byte[len];
            Marshal.Copy(sidPointer, sidBytes, 0, len);
            Marshal.FreeHGlobal(sidPointer);
            return sidBytes;
        }        
    }
}
