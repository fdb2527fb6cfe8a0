/*
 * Export job states; UNDEFINED is 0, and the others run from 1 to 5.
 */
namespace FTObjects
{
    public enum ExportStatus
    {
        UNDEFINED,
        WAITING = 1,
        PROCESSING,
        ERROR,
        PAUSE,
        FINISHED
    }

}
