/*
 * Resolves a Windows account name to its string SID through advapi32 calls. GetAccountSid calls
 * LookupAccountName a first time with no SID buffer only to learn the sizes needed, allocates both
 * buffers, and calls it again. The binary SID is then turned into text by ConvertSidToStringSid,
 * and that native string is freed with LocalFree after being copied. Null comes back when a lookup
 * or the conversion fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PostProcessPAMSearchIndexDel
{
    class Security
    {
        #region native methods

        /// <summary>
        /// Numbered from 1 to match the Win32 SID_NAME_USE values returned through peUse.
        /// </summary>
        private enum SID_NAME_USE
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

        private const int NO_ERROR = 0;
        /// <summary>
        /// The Win32 error code that signals a buffer was too small and the size variables now hold
        /// the required sizes.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupAccountName(
          string lpSystemName,
          string lpAccountName,
          [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
          ref uint cbSid,
          StringBuilder ReferencedDomainName,
          ref uint cchReferencedDomainName,
          out SID_NAME_USE peUse);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray)]byte[] pSID,
            out IntPtr ptrSid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        #endregion

        public static string GetAccountSid(string accountName)
        {
            byte[] Sid = null;
            uint cbSid = 0;
            StringBuilder ReferencedDomainName = new StringBuilder();
            // Starts with the default StringBuilder capacity; the first call reports the length
            // actually needed.
            uint cchReferencedDomainName = (uint)ReferencedDomainName.Capacity;
            SID_NAME_USE peUse;
            int error = 0;

            // Initial call to LookupAccountName to get 
            // the necessary buffer size
            if (!LookupAccountName(
                null,
                accountName,
                Sid,
                ref cbSid,
                ReferencedDomainName,
                ref cchReferencedDomainName,
                out peUse))
            {
                error = Marshal.GetLastWin32Error();
                // Any other error skips the second call and leaves error non-zero, so null is
                // returned.
                if (error == ERROR_INSUFFICIENT_BUFFER)
                {
                    // Now we have the size of the Security 
                    // Identifier (SID) and
                    // the size of the ReferencedDomainName;
                    // allocate the necessary buffers 
                    // then call again to get the actual SID
                    Sid = new byte[cbSid];
                    // Grows the buffer so the marshaller passes at least the length the first call
                    // reported.
                    ReferencedDomainName.EnsureCapacity((int)cchReferencedDomainName);
                    error = 0;
                    if (!LookupAccountName(
                        null, // Computer name
                        accountName,
                        Sid,
                        ref cbSid,
                        ReferencedDomainName,
                        ref cchReferencedDomainName,
                        out peUse))
                    {
                        error = Marshal.GetLastWin32Error();
                    }
                }
            }

            // ConvertSidToStringSid allocates the text with LocalAlloc, which is why LocalFree
            // must follow.
            if ((error == 0) && ConvertSidToStringSid(Sid, out IntPtr ptrSid))
            {
                // Copied into a managed string before the native buffer is freed.
                string sidString = Marshal.PtrToStringAuto(ptrSid);
                LocalFree(ptrSid);
                return sidString;
            }

            return null;
        }
    }
}
