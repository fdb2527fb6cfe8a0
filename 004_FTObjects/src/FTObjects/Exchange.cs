/*
 * Tests whether an entry id starts with the fixed public-folder prefix, ignoring case under the
 * current culture.
 */
using System;

namespace FTObjects
{
    public class Exchange
    {
        public static string publicfolderUID = "000000001A447390AA6611CD9BC800AA002FC45A";

        public static bool IsPublicFolderEntry(string entryId)
        {
            return entryId.StartsWith(publicfolderUID, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
