/*
 * Work item states; Completed is 0 and therefore the default.
 */
namespace FTObjects
{
    public enum WorkItemStatus
    {
        Completed = 0,
        Queued = 1,
        Executing = 2,
        Aborted = 3
    }

}
