/*
 * Records a version-history snapshot of a Word document's tagged content controls inside the
 * document itself, as a serialized custom XML part. ReadDocumentVersionHistory loads the saved
 * history into the shared static DocumentVersion. AddVersionHistoryToDocument then builds a new
 * DocumentHistory: it dispatches each tagged content control to the value, matrix, table or chart
 * handler, and each handler compares the control with its entry in the latest saved history. If
 * something was added, updated or removed, the snapshot is appended and the custom XML part is
 * rewritten. The read must run before the add, or every control is treated as newly added.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using FenreNia.ViewModel;
using Ralbedor.Common;

namespace FenreNia.Helpers
{
    /// <summary>
    /// Holds shared static state and is not thread-aware, so every caller works on the same
    /// DocumentVersion and HistoryChanged flag.
    /// </summary>
    public class HistoryManager
    {
        /// <summary>
        /// The in-memory history for the current document. ReadDocumentVersionHistory replaces it,
        /// and AddVersionHistoryToDocument appends to it and writes it back.
        /// </summary>
        public static DocumentVersion DocumentVersion = new DocumentVersion();

        /// <summary>
        /// SelectByNamespace finds the saved part by this namespace, so it must match the root
        /// namespace DataContractSerializer writes for DocumentVersion, or saved history will not
        /// be found on the next read.
        /// </summary>
        public const string XMLPartNameSpace = "http://schemas.datacontract.org/2004/07/FenreNia.ViewModel";
        /// <summary>
        /// Set by AddVersionHistoryToDocument: true only when the new snapshot held at least one
        /// Added, Updated or Removed entry and was saved.
        /// </summary>
        public static bool HistoryChanged { get; set; }

        /// <summary>
        /// Loads history from the document's custom XML parts. With no matching part,
        /// DocumentVersion is left as a fresh empty instance.
        /// </summary>
        public static void ReadDocumentVersionHistory(Microsoft.Office.Interop.Word.Document doc)
        {

            Microsoft.Office.Core.CustomXMLParts customXml = doc.CustomXMLParts.SelectByNamespace(HistoryManager.XMLPartNameSpace);

            // Reset first so history from a previously opened document never leaks into this one.
            DocumentVersion = new DocumentVersion();

            foreach (Microsoft.Office.Core.CustomXMLPart xmlPart in customXml)
            {
                string xmlString = xmlPart.XML;
                using (Stream stream = new MemoryStream())
                {
                    // The part's XML string is re-encoded as UTF-8 bytes so the serializer can
                    // read it from a stream.
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(xmlString);
                    stream.Write(data, 0, data.Length);
                    // Rewind after writing, otherwise ReadObject starts at the end of the stream
                    // and finds nothing.
                    stream.Position = 0;
                    DataContractSerializer deserializer = new DataContractSerializer(typeof(DocumentVersion));
                    DocumentVersion = (DocumentVersion)deserializer.ReadObject(stream);
                }

                // Stops at the first part with real content, so when several parts share the
                // namespace, only the first one counts.
                if (!string.IsNullOrWhiteSpace(xmlString))
                    break;
            }
        }

        /// <summary>
        /// Builds one snapshot of all tagged content controls, adds entries for controls that have
        /// disappeared, and saves the snapshot only if anything differs from the previous one.
        /// </summary>
        public static void AddVersionHistoryToDocument(Microsoft.Office.Interop.Word.Document Doc)
        {
            DocumentHistory dh = new DocumentHistory();
            dh.Updated = System.DateTime.Now;
            // The snapshot carries the signed-in user's name, so authentication must already have
            // succeeded.
            dh.UpdatedBy = RalbedorServicesManager.AuthenticationResults.UserName;

            if (DocumentVersion == null)
            {
                DocumentVersion = new DocumentVersion();
            }

            DocumentHistory latestDH = null;
            // Finds the entry with the highest ID as the baseline for comparison. For example, IDs
            // 1, 2 and 4 give a baseline of 4 and a new ID of 5. With no history, the new ID keeps
            // its default value and latestDH stays null.
            if (DocumentVersion != null && DocumentVersion.DH.Count > 0)
            {
                latestDH = DocumentVersion.DH.Where(x => x.ID == DocumentVersion.DH.Max(y => y.ID))?.FirstOrDefault();
                dh.ID = latestDH.ID + 1;
            }

            // The tag prefix picks the handler. A "matrixralbedor" or "blockralbedor" tag does not
            // start with "ralbedor", so each control reaches at most one branch.
            foreach (ContentControl cc in Doc.ContentControls)
            {
                //Process vali
                if (!string.IsNullOrWhiteSpace(cc.Tag) && cc.Tag.StartsWith("ralbedor"))
                {
                    ValiVersionHistory(cc, dh, latestDH);
                }

                //Process Matrix
                if (!string.IsNullOrWhiteSpace(cc.Tag) && cc.Tag.StartsWith("matrixralbedor"))
                {
                    MatrixVersionHistory(cc, dh, latestDH);
                }

                //Process Tables
                if (!string.IsNullOrWhiteSpace(cc.Tag) && cc.Tag.StartsWith("blockralbedor"))
                {
                    // Block tags are colon-separated. Token 1 holds breakdown and block ids joined
                    // by an underscore, so "12_34" gives breakdown 12 and block 34.
                    string[] tagArr = cc.Tag.Split(':');
                    int blockId = Convert.ToInt32(tagArr[1].Split('_')[1]);
                    int breakdownId = Convert.ToInt32(tagArr[1].Split('_')[0]);

                    var analysisDetail = RalbedorServicesManager.GetAnalysisDetail(breakdownId);
                    // Searches the breakdown's rows for the column whose block has the requested
                    // id. The result is null when no row contains it.
                    var block = analysisDetail.rows?.Find(x => x.columns != null && x.columns.Any(y => y.block.id == blockId))?.columns.Find(tab => tab.block.id == blockId).block;

                    //Process Block - Table
                    if (tagArr[2] != string.Empty && string.IsNullOrWhiteSpace(tagArr[6]))
                    {
                        TableVersionHistory(cc, dh, latestDH, blockId, block, tagArr);
                    }
                    //Process Block - Chart
                    else if (tagArr[6] != string.Empty && string.IsNullOrWhiteSpace(tagArr[2]))
                    {
                        ChartVersionHistory(cc, dh, latestDH, blockId, block, tagArr);
                    }
                }
            }

            //Removed Ones check
            if (latestDH != null)
            {
                foreach (DocumentObjectType td in latestDH.DOT)
                {
                    if (!td.ET.Equals("Removed"))
                    {
                        // Matches by content control id (CId), not by the business Id, so a
                        // control that was recreated counts as removed plus added.
                        var exist = dh.DOT.Any(x => x.CId == td.CId);

                        //Doc object was removed
                        if (!exist)
                        {
                            if (td is ValiTypeValue)
                            {
                                ValiTypeValue vItemDocObj = (ValiTypeValue)td;
                                // For scalar values, the old display value, pure value and
                                // complete result all move into the previous fields.
                                ValiTypeValue vItemToAdd = new ValiTypeValue { CId = vItemDocObj.CId, Id = vItemDocObj.Id, Name = td.Name, ET = "Removed", PV = vItemDocObj.CV, PD = vItemDocObj.CD, PR = vItemDocObj.CR };
                                dh.DOT.Add(vItemToAdd);
                            }

                            if (td is MatrixTypeValue)
                            {
                                MatrixTypeValue mItemDocObj = (MatrixTypeValue)td;
                                MatrixTypeValue mItemToAdd = new MatrixTypeValue { CId = mItemDocObj.CId, Id = mItemDocObj.Id, Name = mItemDocObj.Name, ET = "Removed", PV = mItemDocObj.CV};
                                dh.DOT.Add(mItemToAdd);
                            }

                            if (td is TableTypeValue)
                            {
                                TableTypeValue tItemDocObj = (TableTypeValue)td;
                                TableTypeValue tItemToAdd = new TableTypeValue { CId = tItemDocObj.CId, Id = tItemDocObj.Id, Name = tItemDocObj.Name, ET = "Removed", PV = tItemDocObj.CV };
                                dh.DOT.Add(tItemToAdd);
                            }

                            if (td is ChartTypeValue)
                            {
                                ChartTypeValue cItemDocObj = (ChartTypeValue)td;
                                ChartTypeValue cItemToAdd = new ChartTypeValue { CId = cItemDocObj.CId, Id = cItemDocObj.Id, Name = cItemDocObj.Name, ET = "Removed", PV = cItemDocObj.CV };
                                dh.DOT.Add(cItemToAdd);
                            }

                        }
                    }
                }
            }

            //Nothing was changed in document
            if (!dh.DOT.Any(x => x.ET.Equals("Removed") || x.ET.Equals("Added") || x.ET.Equals("Updated")))
            {
                HistoryChanged = false;
                return;
            }

            HistoryChanged = true;
            // The snapshot is appended to the in-memory history before the XML part is rewritten,
            // so the saved part includes it.
            DocumentVersion.DH.Add(dh);
            try
            {
                // Existing parts are deleted so only one history part remains. A failure here is
                // logged and the new part is still added.
                Microsoft.Office.Core.CustomXMLParts customXMlparts = Doc.CustomXMLParts.SelectByNamespace(HistoryManager.XMLPartNameSpace);
                foreach (Microsoft.Office.Core.CustomXMLPart xmlPart in customXMlparts)
                {
                    xmlPart.Delete();
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error("Error Processing History", ex);
            }

            using (var ms = new MemoryStream())
            {
                using (StreamReader reader = new StreamReader(ms))
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(DocumentVersion));
                    // The whole DocumentVersion, all snapshots included, is serialized as XML into
                    // the memory stream.
                    serializer.WriteObject(ms, DocumentVersion);
                    // Rewind so the reader returns the XML just written.
                    ms.Position = 0;
                    // Type.Missing fills the optional COM schema argument of CustomXMLParts.Add.
                    object arg = Type.Missing;
                    Doc.CustomXMLParts.Add(reader.ReadToEnd(), arg);
                }
            }
        }

        /// <summary>
        /// Handles scalar value tags, where token 1 is the id, token 2 the kind, token 3 the pure
        /// value and token 4 the complete result. A tag with fewer than five tokens throws at the
        /// index access, despite the length check.
        /// </summary>
        public static void ValiVersionHistory(ContentControl c, DocumentHistory history, DocumentHistory lastHistoryObject)
        {
            string[] tagArr = c.Tag.Split(':');

            if (tagArr.Length < 2)
                return;

            int id = Convert.ToInt32(tagArr[1]);
            string currentPureValue = tagArr[3];

            // For breakdown, history and budget kinds, the kind name itself serves as the pure
            // value, so only a change of kind would register as Updated.
            if (tagArr[2].Equals("valibreakdown") || tagArr[2].Equals("valihistory") || tagArr[2].Equals("valibudget"))
                currentPureValue = tagArr[2];

            string currentCompleteResult = tagArr[4];

            Vali valiObj = null;
            TextVali textValiObj = null;

            // Only "textvali" tags load a text value. Every other kind loads a numeric value
            // object.
            if (tagArr[2] != "textvali")
            {
                valiObj = RalbedorCacheManager.GetVali(id);
            }
            else if (tagArr[2].Equals("textvali"))
            {
                textValiObj = RalbedorCacheManager.GetTextVali(id);
            }

            // Stays "Added" unless the previous snapshot has an entry for the same control with
            // the same id.
            string action = "Added";

            string prevPureValue = null;
            string prevResultValue = null;
            string prevResultString = null;
            string prevCompleteValue = null;

            if (Helpers.HistoryManager.DocumentVersion != null && DocumentVersion.DH.Count > 0 && lastHistoryObject != null && lastHistoryObject.DOT.Count > 0)
            {
                // Matches on the content control's id. The id check that follows makes a control
                // whose tag now points to another value count as Added.
                var oldTag = lastHistoryObject.DOT.Find(y => y.CId == c.ID); //Find the tag which matches the cotent control id

                //Also found Id is same as the existing one
                if (oldTag != null && oldTag.Id == id)
                {
                    ValiTypeValue oldVali = (ValiTypeValue)oldTag;
                    prevPureValue = oldVali.CD;
                    prevResultValue = oldVali.CV;

                    if (tagArr[2].Equals("valivalue"))
                    {
                        prevCompleteValue = oldVali.CR;
                        // A value is unchanged only when the pure value, the cached value and the
                        // complete result all match the previous snapshot.
                        if (currentPureValue == prevPureValue && valiObj.value == prevResultValue && currentCompleteResult == prevCompleteValue)
                            action = "No Change";
                        else
                            action = "Updated";
                    }
                    else if (tagArr[2].Equals("textvali"))
                    {
                        if (currentPureValue == prevPureValue && textValiObj?.text == prevResultValue)
                            action = "No Change";
                        else
                            action = "Updated";
                    }
                    else if (tagArr[2].Equals("valibreakdown") || tagArr[2].Equals("valihistory") || tagArr[2].Equals("valibudget"))
                    {
                        // Only the pure value is compared, which for these kinds is the kind name
                        // set above.
                        if (currentPureValue == prevPureValue)
                            action = "No Change";
                        else
                            action = "Updated";
                    }
                }
            }

            if (history.DOT == null)
            {
                history.DOT = new List<DocumentObjectType>();
            }

            // Kinds outside the listed ones add no entry at all.
            if (tagArr[2].Equals("valivalue"))
            {
                ValiTypeValue vVal = new ValiTypeValue { ET = action, CId = c.ID, Id = id, Name = valiObj.name, PV = prevResultValue, CV = valiObj.value, PD = prevPureValue, CD = currentPureValue, PR = prevCompleteValue, CR = currentCompleteResult };
                history.DOT.Add(vVal);
            }
            else if (tagArr[2].Equals("textvali"))
            {
                ValiTypeValue vVal = new ValiTypeValue { ET = action, CId = c.ID, Id = id, Name = textValiObj.name, PV = prevResultValue, CV = textValiObj.text, PD = prevPureValue, CD = currentPureValue };
                history.DOT.Add(vVal);
            }
            else if (tagArr[2].Equals("valibreakdown") || tagArr[2].Equals("valihistory") || tagArr[2].Equals("valibudget"))
            {
                ValiTypeValue vVal = new ValiTypeValue { ET = action, CId = c.ID, Id = id, Name = valiObj.name, PV = prevResultValue, CV = valiObj.value, PD = prevPureValue, CD = currentPureValue };
                history.DOT.Add(vVal);
            }
        }

        /// <summary>
        /// Records a matrix as a list of cells, one per value id in obj.cells, and compares it with
        /// the previous snapshot cell by cell, in order.
        /// </summary>
        public static void MatrixVersionHistory(ContentControl c, DocumentHistory history, DocumentHistory lastHistoryObject)
        {
            string[] tagArr = c.Tag.Split(':');

            if (tagArr.Length < 2)
            {
                return;
            }

            int id = Convert.ToInt32(tagArr[1]);
            Matrix obj = RalbedorCacheManager.GetMatrix(id);

            string action = "Added";
            string prevId = null;
            string prevName = null;
            string prevFormula = null;
            string prevVal = null;

            // Both lists start empty. An empty CV later triggers a rebuild from the cache.
            MatrixTypeValue mtv = new MatrixTypeValue();
            mtv.CV = new List<MatrixValis>();
            mtv.PV = new List<MatrixValis>();

            if (HistoryManager.DocumentVersion != null && DocumentVersion.DH.Count > 0 
                && lastHistoryObject != null 
                && lastHistoryObject.DOT.Count > 0)
            {
                var oldTag = lastHistoryObject.DOT.Find(y => y.CId == c.ID); //Find the tag which matches the cotent control id
                                                                             //Also found Id is same as the existing one
                if (oldTag != null && oldTag.Id == id)
                {
                    MatrixTypeValue oldVali = (MatrixTypeValue)oldTag;

                    int changed = 0;
                    int x = 0;
                    int y = 0;
                    // y walks the old cell list in the same row-major order as the current cells.
                    // Any mismatch in id, name, formula or value increments changed.
                    foreach (List<int> rowValiIds in obj.cells)
                    {
                        foreach (int valiId in rowValiIds)
                        {
                            Vali matrixValue = RalbedorCacheManager.GetVali(valiId);

                            if (y < oldVali.CV.Count
                                && matrixValue.id.ToString() == oldVali.CV[y].id
                                && matrixValue.name == oldVali.CV[y].name
                                && matrixValue.formula == oldVali.CV[y].formula
                                && matrixValue.value == oldVali.CV[y].value)
                            {
                                y++;
                            }
                            else
                            {
                                changed++;
                                y++;
                            }
                        }

                        x++;
                    }

                    // Also requires the same cell count. For example, three unchanged cells
                    // against an old list of four is still Updated.
                    if (changed == 0 && y == oldVali.CV.Count)
                    {
                        action = "No Change";
                        // An unchanged matrix reuses a copy of the old cells. The rebuild below is
                        // then skipped because CV is no longer empty.
                        mtv.CV = new List<MatrixValis>(oldVali.CV);
                    }
                    else
                    {
                        action = "Updated";
                    }

                    // The previous value is the old current list whenever a matching entry
                    // existed.
                    mtv.PV = new List<MatrixValis>(oldVali.CV);
                }
            }

            if (history.DOT == null)
            {
                history.DOT = new List<DocumentObjectType>();
            }

            mtv.ET = action;
            mtv.CId = c.ID;
            mtv.Id = id;
            mtv.Name = obj.name;


            // Rebuilds the current cells with row and column positions. For a new matrix, cell
            // [1][0] gets rowId 1 and colId 0.
            if (mtv.CV.Count == 0)
            {
                int row = 0;
                foreach (List<int> rowValiIds in obj.cells)
                {
                    int column = 0;
                    foreach (int valiId in rowValiIds)
                    {
                        Vali matrixValue = RalbedorCacheManager.GetVali(valiId);
                        MatrixValis arr = new MatrixValis { id = valiId.ToString(), rowId = row, colId = column, name = matrixValue.name, formula = matrixValue.formula, value = matrixValue.value};

                        mtv.CV.Add(arr);

                        // With no previous snapshot at all, PV gets one blank placeholder per
                        // cell. With a snapshot but no matching entry, PV stays empty.
                        if (lastHistoryObject == null)
                        {
                            MatrixValis prevArr = new MatrixValis { id = prevId, name = prevName, formula = prevFormula, value = prevVal};

                            mtv.PV.Add(prevArr);
                        }

                        column++;
                    }

                    row++;
                }
            }

            history.DOT.Add(mtv);
        }

        /// <summary>
        /// Records a table block as one string of all cell texts and compares it with the previous
        /// string.
        /// </summary>
        public static void TableVersionHistory(ContentControl c, DocumentHistory history, DocumentHistory lastHistoryObject, int blockId, Ralbedor.DataAccess.Domain.Block block, string[] tagTokens)
        {
            if (tagTokens.Length < 3)
            {
                return;
            }

            // Blocks that are not tables are ignored, and a null block would throw here.
            if (block.block_type != (int)BLOCK_TYPES.TABLE)
            {
                return;
            }

            string prevVal = null;
            string currentVal = null;

            string action = "Added";

            if (history.DOT == null)
            {
                history.DOT = new List<DocumentObjectType>();
            }

            // Uses the first table inside the content control, and Word table indexes start at 1.
            Microsoft.Office.Interop.Word.Table objTable = c.Range.Tables[1];
            TableTypeValue tv = new TableTypeValue();
            tv.CId = c.ID;
            tv.Id = block.id;
            tv.Name = block.name;

            for (int i = 1; i <= objTable.Rows.Count; i++)
            {
                for (int j = 1; j <= objTable.Columns.Count; j++)
                {
                    // Builds text like "R1C1:aR1C2:b". The "\r\a" end-of-cell marker Word appends
                    // to each cell's text is stripped.
                    string value = "R" + i.ToString() + "C" + j.ToString() + ":" + objTable.Cell(i, j).Range.Text.Replace("\r\a", "");
                    currentVal += value;
                }
            }

            if (Helpers.HistoryManager.DocumentVersion != null
                && DocumentVersion.DH.Count > 0
                && lastHistoryObject != null
                && lastHistoryObject.DOT.Count > 0)
            {
                var oldTag = lastHistoryObject.DOT.Find(y => y.CId == c.ID); //Find the tag which matches the cotent control id
                                                                             //Also found Id is same as the existing one
                if (oldTag != null && oldTag.Id == blockId)
                {
                    TableTypeValue oldVali = (TableTypeValue)oldTag;
                    prevVal = oldVali.CV;

                    // An ordinal comparison: any change in any cell, or in the row or column
                    // count, makes it Updated.
                    if (string.Compare(currentVal, oldVali.CV) == 0)
                    {
                        action = "No Change";
                    }
                    else
                    {
                        action = "Updated";
                    }
                }
            }


            tv.ET = action;
            tv.CV = currentVal;
            tv.PV = prevVal;

            history.DOT.Add(tv);
        }

        /// <summary>
        /// Records a chart block as name and value pairs flattened from every series returned for
        /// the block's first series function.
        /// </summary>
        private static void ChartVersionHistory(ContentControl c, DocumentHistory history, DocumentHistory lastHistoryObject, int blockId, Ralbedor.DataAccess.Domain.Block block, string[] tagTokens)
        {
            List<Series2> ListSeries = new List<Series2>();

            // Only series[0] of the block's content object is read. Its value is expanded into
            // values, each holding its own series.
            foreach (Value value in RalbedorHelper.GetValues(block.content_object.series[0].function.value))
            {
                foreach (Series2 item in value.series)
                {
                    ListSeries.Add(item);
                }
            }

            string action = "Added";
            List<ChartValis> prevVal = null;
            List<ChartValis> currentVal = new List<ChartValis>();

            if (history.DOT == null)
            {
                history.DOT = new List<DocumentObjectType>();
            }

            // Values are stored as strings so they compare directly with the saved snapshot.
            foreach (var v in ListSeries)
            {
                ChartValis currentCValue = new ChartValis { name = v.name, value = v.value.ToString() };
                currentVal.Add(currentCValue);
            }

            if (HistoryManager.DocumentVersion != null
                && DocumentVersion.DH.Count > 0
                && lastHistoryObject != null
                && lastHistoryObject.DOT.Count > 0)
            {
                var oldTag = lastHistoryObject.DOT.Find(y => y.CId == c.ID); //Find the tag which matches the cotent control id
                                                                             //Also found Id is same as the existing one
                if (oldTag != null && oldTag.Id == blockId)
                {
                    ChartTypeValue oldVali = (ChartTypeValue)oldTag;
                    prevVal = oldVali.CV;

                    List<string> Except1 = oldVali.CV.Select(x => x.value).ToList();
                    List<string> Except2 = currentVal.Select(x => x.value).ToList();

                    // Lists old values missing from the current ones. For example, old "1","2"
                    // against current "2","1" gives none, so reordering alone is not a change.
                    var Difference = Except1.Except(Except2).ToList();

                    // The count check catches added points: old "1" against current "1","1" is
                    // Updated even though the difference is empty.
                    if (Difference.Count <= 0 && Except1.Count == Except2.Count)
                    {
                        action = "No Change";
                    }
                    else
                    {
                        action = "Updated";
                    }
                }
            }

            // A null block name is stored as empty text.
            ChartTypeValue cv = new ChartTypeValue { ET = action, CId = c.ID, Id = block.id, Name = block.name ?? string.Empty, PV = prevVal, CV = currentVal };
            history.DOT.Add(cv);
        }
    }
}
