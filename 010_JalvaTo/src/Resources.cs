/*
 * Integer codes for recipient roles and address kinds; the parser's recipient type numbers follow
 * RecipientType.
 */
namespace JalvaTo
{
    public enum RecipientType
    {
        Unknown = -1,
        From = 0,
        To = 1,
        Cc = 2,
        Bcc = 3,
        ReplyTo = 4,
    }

    public enum AddressType
    {
        SMTP = 0,
        EX = 1,
        DN = 2,
        UNKNOWN = 3,
        IMCEA = 4,
    }
}
