/*
 * Address kinds; 0 is the default value but names no member.
 */
namespace FTObjects
{
	public enum RecipientAddressType
    {
        UNKNOWN = -1,
        SMTP = 1,
        EX = 2,
        X400 = 3,
        X500 = 4,
    }

}
