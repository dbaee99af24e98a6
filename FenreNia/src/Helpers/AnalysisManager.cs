/*
 * Inserts analysis blocks into a Word document and refreshes blocks already placed there, sending
 * each block to the image, chart or table manager by its numeric block type. Insertion holds a
 * shared RalbedorHelper flag true while the manager call runs. Refreshing walks the document's
 * content controls and keeps those tagged for this user. For each, it parses analysis and block
 * ids from the tag, fetches the analysis detail from the service and passes the matching block to
 * its manager.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Word;
using Ralbedor.Services;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Common;

namespace FenreNia.Helpers
{

    public class AnalysisManager
    {
        /// <summary>
        /// These block_type codes choose the manager for both insertion and refresh; any other
        /// value is ignored.
        /// </summary>
        private const int ImageBlockType = 20;
        private const int ChartBlockType = 60;
        private const int TableBlockType = 80;

        public static void InsertBlockAtCurrentLocation(Block block, int block_type, int anlaysisID)
        {
            // The flag is true only while the manager call runs; an unmatched block_type still
            // sets and clears it.
            RalbedorHelper.Adding_Data_To_Doc = true;
            if (block_type == ImageBlockType)
            {
                ImageManager.InsertImageAtCurrentLocation(block, anlaysisID);
            }
            else if (block_type == ChartBlockType)
            {
                ChartManager.InsertChartAtCurrentLocation(block, anlaysisID);
            }
            else if (block_type == TableBlockType)
            {
                TableManager.InsertTableAtCurrentLocation(block, anlaysisID);
            }
            RalbedorHelper.Adding_Data_To_Doc = false;
        }

        public static void RefreshAllBlockContent(Document currentDoc)
        {
            foreach (ContentControl contentControl in currentDoc.Content.ContentControls)
            {
                RefreshSingleBlockContent(currentDoc, contentControl);              
            }
        }

        public static void RefreshSingleBlockContent(Document doc, ContentControl contentConrol)
        {
            // Only tags that begin with "blockralbedor" and end with ThisAddIn.UserIdentifier are
            // refreshed, so empty or foreign tags are skipped; the control's current range bounds
            // are passed on.
            if (!string.IsNullOrWhiteSpace(contentConrol.Tag) && contentConrol.Tag.StartsWith("blockralbedor") && contentConrol.Tag.EndsWith(ThisAddIn.UserIdentifier))
            {
                RefreshBlockContent(doc, contentConrol, contentConrol.Range.Start, contentConrol.Range.End);
            }
        }

        public static void RefreshBlockContent(Document currentDoc, ContentControl blockControl, int rstart, int rend)
        {
            try
            {
                // Tag is expected as "blockralbedor...:<analysisID>_<blockId>...". Only the part
                // after the first colon is parsed, and extra segments are ignored.
                string[] blockSplit = blockControl.Tag.Split(new char[] { ':' });

                if (blockSplit != null && blockSplit.Length >= 2)
                {
                    if (currentDoc != null && blockControl != null)
                    {
                        var blockData = blockSplit[1].Split(new char[] { '_' });
                        if (blockData == null || blockData.Length < 2)
                        {
                            return;
                        }
                        // Example: a segment "12_7" gives analysisID 12 and blockId 7; a
                        // non-numeric part makes Convert throw, which the catch below logs.
                        var analysisID = Convert.ToInt32(blockData[0]);
                        var blockId = Convert.ToInt32(blockData[1]);
                        var data = RalbedorServicesManager.GetAnalysisDetail(analysisID);
                        // With RefreshProject on, analyses belonging to a project other than the
                        // current one are left as they are.
                        if (RalbedorHelper.RefreshProject && data.project != RalbedorHelper.CurrentProject.ProjectID)
                        {
                            return;
                        }
                        // Takes the first row holding a column whose block id matches, then that
                        // column's block.
                        var block = data.rows.Find(x => x.columns.Any(y => y.block.id == blockId)).columns.Find(t => t.block.id == blockId).block;
                        if (block.block_type == TableBlockType)
                        {
                            TableManager.RefreshTableContent(blockControl, block, currentDoc, rstart, rend);
                        }
                        else if (block.block_type == ImageBlockType)
                        {
                            ImageManager.RefreshImage(blockControl, data, blockId);
                        }
                        else if (block.block_type == ChartBlockType)
                        {
                            ChartManager.RefreshChart(block, blockControl, data, blockId);
                        }
                    }
                }
                // A null argument skips the refresh above and is only logged as a warning.
                if (currentDoc == null)
                {
                    LoggingManager.Log.Warn("Current doc is null");
                }
                if (blockControl == null)
                {
                    LoggingManager.Log.Warn("blockControl doc is null");
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so RefreshAllBlockContent moves on to the
                // next control.
                LoggingManager.Log.Fatal(e.Message, e);
            }
        }
    }
}
