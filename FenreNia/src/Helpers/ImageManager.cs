/*
 * Inserts web images into Word ranges and content controls. For Word version 15 and later, each
 * image is downloaded, checked by loading it as an Image, saved under the user's ApplicationData
 * folder, and added from that local path. Earlier versions pass the URL to AddPicture directly.
 * InsertImageAtCurrentLocation creates a tagged picture control and fills it through InsertImage,
 * while InsertImages keeps a per-project cache keyed by image id and update time. All but
 * RefreshImage log exceptions instead of rethrowing them.
 */
using System;
using System.Net;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Common;
using System.IO;
using System.Drawing;
using System.Net.Mime;

namespace FenreNia.Helpers
{
    public class ImageManager
    {
        // TLS 1.3 is not named in the targeted framework version
        private const SecurityProtocolType SupportedProtocols = SecurityProtocolType.Tls12 | (SecurityProtocolType)12288;

        /// <summary>
        /// The download happens before the Word version check, so a failing download aborts the
        /// insert for every version.
        /// </summary>
        public static void InsertImage(string imageUrl, Word.ContentControl contentControl, string folderName = null)
        {
            try
            {
                // Seems there might be a bug with Word adding images from web URL directly
                // Let's instead save it in app data and then use local URI

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SupportedProtocols;
                WebClient webClient = new WebClient();
                byte[] bytes = webClient.DownloadData(imageUrl);
                // Image.FromStream throws on bytes that are not an image, so nothing is inserted
                // in that case.
                Image image = Image.FromStream(new MemoryStream(bytes));

                if (Globals.ThisAddIn.WordVersion >= 15)
                {
                    string appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    // With no folder name the file goes straight into ApplicationData. Otherwise
                    // the subfolder is created on first use.
                    if (string.IsNullOrEmpty(folderName))
                    {
                        appPath = Path.Combine(appPath);
                    }
                    else if (!Directory.Exists(Path.Combine(appPath, folderName)))
                    {
                        appPath = Path.Combine(appPath, folderName);
                        Directory.CreateDirectory(appPath);
                    }
                    else
                    {
                        appPath = Path.Combine(appPath, folderName);
                    }

                    // A new GUID per call means each insert writes a fresh file and never
                    // overwrites an earlier one.
                    string imagePath = string.Format("{0}\\{1}.png", appPath, Guid.NewGuid());
                    image.Save(imagePath);
                    contentControl.Range.InlineShapes.AddPicture(imagePath);
                }
                else
                {
                    contentControl.Range.InlineShapes.AddPicture(imageUrl);
                }

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Unlike InsertImage, the local file name is stable for the same image, so an image
        /// already saved is inserted from disk without contacting the server.
        /// </summary>
        public static void InsertImages(ImageData image, Microsoft.Office.Interop.Word.Range range, string folderName = null)
        {
            try
            {
                if (Globals.ThisAddIn.WordVersion >= 15)
                {
                    string appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    if (string.IsNullOrEmpty(folderName))
                    {
                        appPath = Path.Combine(appPath);
                    }
                    else if (!Directory.Exists(Path.Combine(appPath, folderName)))
                    {
                        appPath = Path.Combine(appPath, folderName);
                        Directory.CreateDirectory(appPath);
                    }
                    else
                    {
                        appPath = Path.Combine(appPath, folderName);
                    }

                    // Images are grouped into one subfolder per project value, created the first
                    // time it is needed.
                    if (!Directory.Exists(appPath + "\\" + image.project.ToString()))
                    {
                        appPath = Path.Combine(appPath, image.project.ToString());
                        Directory.CreateDirectory(appPath);
                    }
                    else
                    {
                        appPath = Path.Combine(appPath, image.project.ToString());
                    }

                    // The name combines id and the update time in ticks. For example, id 42 with
                    // ticks 1000 gives "42-1000.png", so a changed update time downloads a new
                    // file while the old one stays on disk.
                    string imagePath = string.Format("{0}\\{1}-{2}.png", appPath, image.id, image.updated.Ticks);


                    // The protocol settings and download run only on a cache miss.
                    if (!File.Exists(imagePath))
                    {

                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SupportedProtocols;

                        WebClient webClient = new WebClient();
                        byte[] bytes = webClient.DownloadData(image.download_url);
                        Image showPicture = Image.FromStream(new MemoryStream(bytes));

                        showPicture.Save(imagePath);
                        range.InlineShapes.AddPicture(imagePath);
                    }
                    else
                    {
                        // if the file already exists, offline support
                        range.InlineShapes.AddPicture(imagePath);
                    }
                }
                else
                {
                    range.InlineShapes.AddPicture(image.download_url);
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// A block without content or with a blank url is skipped silently.
        /// </summary>
        public static void InsertImageAtCurrentLocation(Block imageblock, int analysisId)
        {
            try
            {
                if (imageblock == null || imageblock.content_object == null || string.IsNullOrWhiteSpace(imageblock.content_object.url))
                {
                    return;
                }

                Word.Document currentDoc = Globals.ThisAddIn.Application.ActiveDocument;
                Word.Selection selection = Globals.ThisAddIn.Application.Selection;
                Word.Range range = selection.Range;
                // rangeValue refers to the same Range object, so the Start/End changes below also
                // move where the control is added.
                object rangeValue = range;

                // When the cursor is inside a locked content control, the selection moves two
                // characters past that control's end and the range collapses there. The picture
                // control then goes after the locked one instead of inside it.
                if (range.ParentContentControl != null && range.ParentContentControl.LockContents)
                {
                    var toMove = range.ParentContentControl.Range.End - selection.End + 2;
                    object characters = Word.WdUnits.wdCharacter;
                    object count = toMove;
                    selection.Move(ref characters, ref count);
                    range.Start = selection.End;
                    range.End = range.Start;
                }

                Word.ContentControl imageControl = currentDoc.ContentControls.Add(Word.WdContentControlType.wdContentControlPicture, ref rangeValue);
                // Tagged with only the analysis and block ids, the two-argument form used for
                // image blocks.
                imageControl.Tag = BlockManager.GetBlockTag(analysisId.ToString(), imageblock.id.ToString());
                InsertImage(imageblock.content_object.url, imageControl, "valiBlocks");

                Word.Selection selectionNew = Globals.ThisAddIn.Application.Selection;
                object unit = Word.WdUnits.wdCharacter;
                // Moves the cursor to two characters past the new control so typing continues
                // after the picture.
                object count2 = imageControl.Range.End - selection.Range.End + 2;
                selectionNew.Move(ref unit, ref count2);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Has no try/catch, so download or file errors propagate to the caller.
        /// </summary>
        public static void RefreshImage(Word.ContentControl blockControl, AnalysisDetail analysis, int blockId)
        {
            // Without analysis data there is nothing to refresh, so existing pictures are kept.
            if (analysis == null)
            {
                return;
            }
            // A copy is walked, as deleting a picture from the live collection skips the one after it.
            foreach (Word.InlineShape current in blockControl.Range.InlineShapes.Cast<Word.InlineShape>().ToList())
            {
                current.Delete();
            }

            // The first row having any column whose block id matches is chosen, then the first
            // matching column in that row.
            var currentRow = analysis.rows.FirstOrDefault(ro => ro.columns.Any(b => b.block != null && b.block.id == blockId));
            if (currentRow == null)
            {
                return;
            }
            var currentData = currentRow.columns.Find(b => b.block != null && b.block.id == blockId);
            if (currentData == null || currentData.block == null || currentData.block.content_object == null || string.IsNullOrWhiteSpace(currentData.block.content_object.url)) {
                return;
            }

            WebClient webClient = new WebClient();
            byte[] bytes = webClient.DownloadData(currentData.block.content_object.url);
            Image showPicture = Image.FromStream(new MemoryStream(bytes));
            if (Globals.ThisAddIn.WordVersion >= 15)
            {
                string appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (!Directory.Exists(Path.Combine(appPath, "valiBlocks")))
                {
                    Directory.CreateDirectory(Path.Combine(appPath, "valiBlocks"));
                }
                // Always saves into the "valiBlocks" folder under a new GUID name, the same folder
                // InsertImageAtCurrentLocation uses.
                string imagePath = Path.Combine(appPath, "valiBlocks") + "\\" + Guid.NewGuid().ToString() + ".png";
                showPicture.Save(imagePath);
                blockControl.Range.InlineShapes.AddPicture(imagePath);
            }
            else
            {
                blockControl.Range.InlineShapes.AddPicture(currentData.block.content_object.url);
            }

        }


    }
}
