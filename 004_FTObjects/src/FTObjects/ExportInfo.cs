/*
 * Holds the status of one export in public fields, with Progress derived from the counts on each
 * read.
 */
using System;

namespace FTObjects
{
    public class ExportInfo
    {
        public string Id;
        public string Name;
        public ExportType Type;
        public ExportStatus Status;
        public DateTime? StartDate;
        public DateTime? EndDate;
        public long TotalCount;
        public long ProcessedCount;
        public long ErrorCount;
        public long DownloadedSize;
        public string[] DownloadPaths;
        public string ErrorMessage;

        public int Progress
        {
            get
            {
                int progress = 0;
                if (TotalCount != 0)
                {
                    // Multiplying by 100.0 forces floating division before Floor: 2 of 3 gives 66.
                    // A zero total with some processed items reports 100, and the result has no
                    // cap, so 5 of 4 gives 125.
                    progress = (int)Math.Floor(100.0 * ProcessedCount / TotalCount);
                }
                else if (ProcessedCount > 0)
                {
                    progress = 100;
                }
                return progress;
            }
        }
    }
}
