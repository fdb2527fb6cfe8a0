/*
 * Export output formats, numbered 0 to 5 in declaration order.
 */
namespace FTObjects
{
    public enum ExportType
    {
        XLS,
        PST,
        MBX,
        HTML,
        CSV,
        PDF
    }

}
