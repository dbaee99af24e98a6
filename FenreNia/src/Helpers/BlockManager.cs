/*
 * Builds the colon-separated block tag strings that identify an analysis block and clears the
 * files left in the per-user valiBlocks folder under application data. Every tag overload passes
 * its defaults on to the eight-argument form, which does the actual string building.
 */
using System;
using Ralbedor.Common;
using System.IO;

namespace FenreNia.Helpers
{
    public class BlockManager
    {
        public static string GetBlockTag(string analysisId, string blockId)
        {
            // The table flags are passed as the strings "false" and the levels as 0. The chart
            // fields are null, so they come out as empty text between the colons.
            return GetBlockTag(analysisId, blockId, "false", "false", 0, 0, null, null);
        }

        public static string GetBlockTag(string analysisId, string blockId, string hasmargins, string hasworstcases, int tableLevel, int maxLevel)
        {
            return GetBlockTag(analysisId, blockId, hasmargins, hasworstcases, tableLevel, maxLevel, null, null);
        }


        public static string GetBlockTag(string analysisId, string blockId, string chartType, string chartchecks)
        {
            // Unlike the two-argument overload, the margin and worst-case positions are null here.
            // Those fields come out empty rather than as "false".
            return GetBlockTag(analysisId, blockId, null, null, 0, 0, chartType, chartchecks);
        }

        public static string GetBlockTag(string analysisId, string blockId, string hasmargins, string hasworstcases, int tableLevel, int maxLevel, string chartType, string chartchecks)
        {

            // Fields are positional and colon-separated; ("a","b") gives
            // "blockralbedor:a_b:false:false:0:0:::" followed by the user identifier.
            return "blockralbedor:" + analysisId + "_" + blockId + ":" + hasmargins + ":" + hasworstcases + ":" + tableLevel + ":" + maxLevel + ":" + chartType + ":" + chartchecks + ":" + ThisAddIn.UserIdentifier;
        }
        public static void DeleteTempFiles()
        {
            // Only top-level files in the folder are deleted. The folder itself stays, and so do
            // any subfolders.
            var specialFolders = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (Directory.Exists(Path.Combine(specialFolders, "valiBlocks")))
                foreach (var file in Directory.GetFiles(Path.Combine(specialFolders, "valiBlocks")))
                {
                    // A file that cannot be deleted is logged and skipped, so one failure does not
                    // stop the loop from deleting the remaining files.
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        LoggingManager.Log.Fatal(ex.Message, ex);
                    }
                }
        }
    }
}
