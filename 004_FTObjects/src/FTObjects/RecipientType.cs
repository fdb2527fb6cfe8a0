/*
 * Recipient roles; the default value is 0, which is FROM, not UNKNOWN.
 */
namespace FTObjects
{
    public enum RecipientType
    {
        UNKNOWN = -1,
        FROM = 0,
        TO = 1,
        CC = 2,
        BCC = 3,
        ONBEHALF = 4,
        XAUTHUSER = 5
    }

}
