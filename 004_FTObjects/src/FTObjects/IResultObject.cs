namespace FTObjects
{
    /// <summary>
    /// Common interface of an indexed object.
    /// </summary>
	public interface IResultObject
    {
        /// <summary>
        /// Archived and unarchived items may use different identifier sources.
        /// </summary>
        string DocIdentifier { get; }

        int Rank { get; set; }

    }

}
