/*
 * Kinds of file retrieval with explicit values; UNKNOWN is 0, which is also the default.
 */
namespace FTObjects
{
	public enum FileRetrieveType
	{
		UNKNOWN = 0,
		HSM = 1,
		HSMWS = 2,
		OEM = 3,
		PAM4EXWS = 4,
		HTTP = 5,
		GUIDSTORAGE = 6,
		FILESERVER = 7,
	}

}
