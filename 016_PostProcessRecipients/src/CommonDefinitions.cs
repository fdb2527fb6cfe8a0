/*
 * Enumerations for a recipient's role on a message and for kinds of directory object.
 */
using System;

namespace PostProcessRecipients
{
    internal enum RecipientType
    {
        Unknown = -1,
        From = 0 ,
        To = 1 ,
        Cc = 2,
        Bcc = 3
    }

    [Serializable]
    internal enum XObjectTypes { User = 0, Group = 1, Container = 2, OU = 3, AD = 4, Computer = 5, Object = 6 };
}
