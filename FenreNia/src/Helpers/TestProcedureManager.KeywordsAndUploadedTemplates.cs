/*
 * Holds the keyword strings used to tag, label and template generated test documents, and inserts
 * an uploaded Word template into a target document, filled once per test step or test run.
 * InsertUploadedTemplateS and InsertUploadedTemplateR follow the same path. Each ends windowless
 * Word instances started earlier, starts a new hidden one and records its process id through
 * RecordStartedWord, then copies the template into a reusable temporary .doc. It grows the file's
 * single table to one row per item, fills each row's {{ }} placeholders and inserts the saved file
 * after the given range. The set startedWordIds is shared between calls, and both methods write
 * the same temporary file path, so one insert must finish before the next starts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Microsoft.Office.Interop.Word;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using Application = Microsoft.Office.Interop.Word.Application;
using Document = Microsoft.Office.Interop.Word.Document;
using Range = Microsoft.Office.Interop.Word.Range;
using Row = Microsoft.Office.Interop.Word.Row;

namespace FenreNia.Helpers
{
    partial class TestProcedureManager
    {
        #region Keywords and parameters

        internal static bool firstOnward { get; set; } = false;

        private static string separatorKW { get; } = "seprator";
        /// <summary>
        /// templateKW opens the Descr string that both insert methods set on the filled table, in
        /// the form "template:&lt;ids&gt;:&lt;row text&gt;".
        /// </summary>
        private static string templateKW { get; } = "template";
        private static string tableKW { get; } = "table";

        // Field 0 of a block tag: the kind of item the block holds. None is a prefix of another,
        // so a StartsWith test on them picks exactly one kind.
        internal static string SingleTestProcedureTag { get; } = "procedureralbedor";
        internal static string TestProcedureCollectionTag { get; } = "procedurecollectionralbedor";
        internal static string SingleTestStepTag { get; } = "stepralbedor";
        internal static string TestStepCollectionTag { get; } = "stepcollectionralbedor";
        internal static string SingleTestRunTag { get; } = "runralbedor";
        internal static string TestRunCollectionTag { get; } = "runcollectionralbedor";

        /// <summary>
        /// Label prefixes, each ending in ": " so that a value can follow directly.
        /// </summary>
        private static string stepsNumber = "# steps: ";
        private static string runsNumber = "# runs: ";
        private static string unitUnderTest = "Units Under Test: ";
        private static string creator = "Creator: ";
        private static string tags = "Tags: ";
        private static string requirements = "Requirements: ";
        private static string subStep = "Sub-Steps: ";
        private static string attachmets = "Attachments: ";
        private static string created = "Created: ";
        private static string lastUpdate = "Last Update: ";
        private static string tester = "Tester: ";
        private static string approver = "Approver: ";
        private static string status = "Status: ";
        private static string notes = "Notes: ";
        private static string approved = "Approved: ";
        #endregion

        #region Templates keywords
        /********Templates keywords********/
        private static string IdentifierKWT { get; } = "identifier";
        /// <summary>
        /// Lowercase keyword forms, with underscores in place of spaces as in "last_updated";
        /// values such as "detials" are used exactly as they stand.
        /// </summary>
        private static string NameKWT { get; } = "name";
        private static string DescKWT { get; } = "description";
        private static string NStepsKWT { get; } = "#_steps";
        private static string NRunsKWT { get; } = "#_runs";
        private static string CreatorKWT { get; } = "creator";
        private static string TagsKWT { get; } = "tags";
        //ts
        private static string TPIndetifierKWT { get; } = "test_procedure_identifier";
        private static string SIdentifierKWT { get; } = "step_identifier";
        private static string TitleKWT { get; } = "title";
        private static string TextKWT { get; } = "detials";
        private static string RequirementsKWT { get; } = "requirements";
        private static string SubStepsKWT { get; } = "sub-steps";
        private static string AttachmentsKWT { get; } = "attachments";
        private static string CreatedKWT { get; } = "created";
        private static string UpdatedKWT { get; } = "last_updated";
        //tr
        private static string UUTKWT { get; } = "units_under_test";

        private static string TesterKWT { get; } = "tester";
        private static string ApproverKWT { get; } = "approver";
        private static string StatusKWT { get; } = "status";
        private static string NotesKWT { get; } = "notes";
        private static string ApprovedStatusKWT { get; } = "approved_status";
        #endregion

        #region Templates Words

        /********Templates Words********/
        //pp
        private static string NameKW { get; } = "Name";
        /// <summary>
        /// Title-case counterparts of the keywords above, paired by name, for example NStepsKW "#
        /// Steps" with NStepsKWT "#_steps".
        /// </summary>
        private static string DescKW { get; } = "Description";
        private static string NStepsKW { get; } = "# Steps";
        private static string NRunsKW { get; } = "# Runs";
        private static string CreatorKW { get; } = "Creator";
        private static string TagsKW { get; } = "Tags";
        //ts
        private static string UUTKW { get; } = "Units Under Test";
        private static string TPIndetifierKW { get; } = "Test Procedure Identifier";

        private static string TSIdentifierKW { get; } = "Test Step Identifier";
        private static string TitleKW { get; } = "Title";
        private static string RequirementsKW { get; } = "Requirements";
        private static string SubStepsKW { get; } = "Sub Steps";
        private static string AttachmentsKW { get; } = "Attachments";
        private static string CreatedKW { get; } = "Created";
        private static string UpdatedKW { get; } = "Updated";
        //tr
        private static string TesterKW { get; } = "Tester";                

        private static string ApproverKW { get; } = "Approver";

        private static string StatusKW { get; } = "Status";
        private static string NotesKW { get; } = "Notes";
        private static string ApprovedStatusKW { get; } = "Approved Status";
        //Row
        private static string TextKW { get; } = "Text";
        #endregion

        #region Template builder keywords
        /// <summary>
        /// Template builder keys, grouped by a leading p, s or r; some fields appear in more than
        /// one group, such as tags in pTags, sTags and rTags.
        /// </summary>
        private static string pIdentifierKW { get; } = "pIdentifier";
        private static string pDescriptionKW { get; } = "pDescription";
        private static string pStepsKW { get; } = "pSteps";
        private static string pUUTKW { get; } = "pUUT";
        private static string pRunsKW { get; } = "pRuns";
        private static string pCreatorKW { get; } = "pCreator";
        private static string pTagsKW { get; } = "pTags";

        private static string sPIdentifierKW { get; } = "sPIdentifier";
        private static string sSIdentifierKW { get; } = "sSIdentifier";
        private static string sTitleKW { get; } = "sTitle";
        private static string sDetailsKW { get; } = "sDetails";
        private static string sRequirementsKW { get; } = "sRequirements";
        private static string sSubStepsKW { get; } = "sSubSteps";
        private static string sAttachmentsKW { get; } = "sAttachments";
        private static string sTagsKW { get; } = "sTags";
        private static string sCreatedKW { get; } = "sCreated";
        private static string sUpdatedKW { get; } = "sUpdated";

        private static string rNameKW { get; } = "rName";
        private static string rUUTKW { get; } = "rUUT";
        private static string rPIdentifierKW { get; } = "rPIdentifier";
        private static string rSIdentifierKW { get; } = "rSIdentifier";
        private static string rTesterKW { get; } = "rTester";
        private static string rApproverKW { get; } = "rApprover";
        private static string rRequirementsKW { get; } = "rRequirements";
        private static string rStatusKW { get; } = "rStatus";
        private static string rNotesKW { get; } = "rNotes";
        private static string rAttachmentsKW { get; } = "rAttachments";
        private static string rApprovedStatusKW { get; } = "rApprovedStatus";
        private static string rTagsKW { get; } = "rTags";
        #endregion

        // Ids of the hidden Word instances started by the template insert methods, the
        // requirement manager's included.
        internal static readonly HashSet<int> startedWordIds = new HashSet<int>();

        /// <summary>
        /// Takes the WINWORD snapshot made before a new Word Application was created and adds every
        /// running WINWORD id that is absent from it to startedWordIds, so any Word process that
        /// appeared in the meantime counts as started here. Ids whose process is no longer running
        /// are dropped first. Example: snapshot {100}, now running {100, 240}, set {77}: the
        /// intersection empties the set, 100 is skipped as already present before, and the set ends
        /// as {240}. The snapshot must not be null.
        /// </summary>
        internal static void RecordStartedWord(Process[] before)
        {
            var beforeIds = new HashSet<int>(before.Select(p => p.Id));
            var current = Process.GetProcessesByName("WINWORD");
            // Drops ids whose WINWORD process has ended, so the set only holds ids of running
            // processes.
            startedWordIds.IntersectWith(current.Select(p => p.Id));
            foreach (Process p in current)
            {
                if (!beforeIds.Contains(p.Id))
                {
                    startedWordIds.Add(p.Id);
                }
            }
        }

        /// <summary>
        /// Fills an uploaded template with one table row per test step and inserts the result into
        /// document just after insertRange. The template path comes from template.TemplateText; if
        /// no file exists there, nothing is inserted and no Word instance is started, though
        /// windowless instances from earlier calls are still ended. The template is expected to
        /// hold one table whose row 1 is a header and whose row 2 carries the {{ }} placeholders.
        /// </summary>
        private static void InsertUploadedTemplateS(TemplatePreferences template, List<TestSteps> steps,
           Range insertRange, Document document)
        {
            object missing = System.Reflection.Missing.Value;
            // A collapsed range one position past insertRange's end, taken before any other work;
            // the filled file is inserted here at the very end.
            object endOfDoc = insertRange.End + 1;
            Range subLocation = document.Range(ref endOfDoc, ref endOfDoc);

            // Close the Word processes without a window.
            var wordProcesses = Process.GetProcessesByName("WINWORD");
            // Every WINWORD process started earlier by these insert methods whose main window
            // title is empty is killed before a new hidden Word instance is started.
            if(wordProcesses != null && wordProcesses.Length > 0)
            {
                // Only ids held in startedWordIds are matched, so a WINWORD process absent from
                // that set is never killed here, even if it has no window.
                var wordNoWindow = wordProcesses.Where(p => startedWordIds.Contains(p.Id) && p.MainWindowTitle == "");
                if(wordNoWindow != null)
                { 
                    foreach(Process proc in wordNoWindow) 
                    { 
                        try
                        {
                            proc.Kill();
                        }
                        catch (Exception)
                        {
                            // A process that cannot be ended is left running.
                        }
                    } 
                }
            }

            string templatePath = template.TemplateText;

            if (System.IO.File.Exists(templatePath))
            {
                Application oWord = new Application();
                // Called right after the Application is created, so the new WINWORD process is
                // missing from wordProcesses, which was taken before the kills, and is recorded.
                // If this instance is ever left without a window, a later call ends it.
                RecordStartedWord(wordProcesses);
                try
                {
                    object typeMissing = System.Type.Missing;
                    // The working file lives in a "temp" folder under the user's roaming
                    // application data folder. Both insert methods use the same file name, so each
                    // call reuses and overwrites the same file.
                    string wordTemplatePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "temp");

                    string fullPathWordTemplateTemporal = System.IO.Path.Combine(wordTemplatePath, "dgffd.doc");

                    if (!System.IO.Directory.Exists(wordTemplatePath))
                    {
                        System.IO.Directory.CreateDirectory(wordTemplatePath);
                    }

                    // The working .doc is created only when it is absent, as an empty saved
                    // document, and is reused by later calls; its content is cleared after
                    // opening.
                    if (!System.IO.File.Exists(fullPathWordTemplateTemporal))
                    {
                        //we need to save the file as doc
                        Microsoft.Office.Interop.Word._Document emptyDoc = new Microsoft.Office.Interop.Word.Document();

                        object saveAsPath = fullPathWordTemplateTemporal;
                        emptyDoc.SaveAs2(ref saveAsPath, ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing,
                           ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing,
                           ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing);
                        emptyDoc.Close(ref typeMissing, ref typeMissing, ref typeMissing);
                    }
                    

                    object readOnly = false;
                    object visible = false;
                    object oMissing = System.Reflection.Missing.Value;
                    // Opened in the hidden oWord instance, writable and not visible; visible is
                    // passed in the twelfth position, the Visible parameter.
                    Microsoft.Office.Interop.Word.Document workingDoc = oWord.Documents.Open(fullPathWordTemplateTemporal, ref oMissing, ref readOnly, 
                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref visible, 
                        ref oMissing, ref oMissing, ref oMissing, ref oMissing);

                    try
                    {
                        //we open the document with the test procedured template
                        //also remove all content just to make sure we are using a clean doc
                        workingDoc.Range(ref oMissing, ref oMissing).Delete();

                        //insert the tempalte into the doc file
                        workingDoc.Range(ref oMissing, ref oMissing).InsertFile(templatePath, ref missing, ref missing, ref missing, ref missing);
                        // The final InsertFile reads this file from disk, so the Save calls decide
                        // what reaches the target document; from here on, at least the raw
                        // template is on disk.
                        workingDoc.Save();

                        Tables tables = workingDoc.Tables;

                        // Any table count other than one is logged in the else branch, and the raw
                        // template saved above is still inserted unfilled.
                        if(tables.Count == 1)
                        {
                            Table outermostTable = null;
                            // With Count equal to 1, this loop just takes the single table.
                            foreach (Table table in tables)
                            {
                                outermostTable = table;
                            }

                            //add rows for each of the steps.
                            for (int i = 1; i < steps.Count; i++)
                            {
                                // Rows.Add with a missing argument appends a row at the end. n
                                // steps add n - 1 rows, so a template of a header row plus a
                                // placeholder row ends with n + 1 rows; for example, 3 steps add 2
                                // rows, giving rows 1 to 4.
                                outermostTable?.Rows.Add(ref oMissing);
                            }

                            //PATCH - explanation down below
                            try
                            {
                                //add id to the test procedure
                                string templateRowText = outermostTable.Rows[2].Range.Text;

                                // templateRowText is read from row 2 before any copying or
                                // filling, so the Descr keeps the placeholder text, not filled
                                // values. Descr is "template:", then one GetIdAssignment result
                                // per step built from its updated Ticks and id, joined by colons,
                                // then the row text; two steps give "template:<a>:<b>:<row text>".
                                if (steps.Count > 1)
                                {
                                    // The sorted list is assigned back to steps, so both the Descr
                                    // ids and the row filling below follow id order.
                                    steps = steps.OrderBy(o => o.id).ToList();

                                    string stepIds = string.Join(":",
                                       steps.Select(r => GetIdAssignment(r.updated.Ticks.ToString(), r.id)));

                                    outermostTable.Descr = String.Format("{0}:{1}:{2}", templateKW, stepIds, templateRowText);
                                }
                                else
                                {
                                    //1 record, with the same ticks+id assignment
                                    outermostTable.Descr = String.Format("{0}:{1}:{2}",
                                       templateKW, GetIdAssignment(steps.FirstOrDefault().updated.Ticks.ToString(), steps.FirstOrDefault().id), templateRowText);
                                }
                            }
                            catch (Exception e)
                            {
                                // Also reached with an empty steps list, where FirstOrDefault
                                // returns null, or with a table of fewer than two rows; the Descr
                                // is then left unset and the method goes on.
                                LoggingManager.Log.Fatal($"Table desc failed{e.Message}");
                            }

                            workingDoc.Save();

                            //PATCH: If we have more than 1 record we are going to copy and paste the text
                            //to every row. #1 because of an issue with the template builder which
                            //is not inserting the text if the content is within a table cell.
                            //This is silly but it works. have this hace the template is filled.
                            //2 because the copy past text now works as a template processor reading
                            //what is in the table cell, it is the only why to get compatibility with
                            //old special code Style templates. 

                            Row templateRow = outermostTable.Rows[2];
                            // Word cell indexes start at 1; index follows the current cell of row
                            // 2 so that its text goes into the same column of rows 3 onward.
                            int index = 1;

                            // With a single step the table has only rows 1 and 2, so there is
                            // nothing to copy.
                            if (steps.Count > 1)
                            {
                                foreach (Cell cell in templateRow.Cells)
                                {
                                    for (int i = 3; i <= outermostTable.Rows.Count; i++)
                                    {
                                        Row rc = outermostTable.Rows[i];
                                        // Assigning Range.Text replaces the whole cell content
                                        // with row 2's text, placeholders included, so each copied
                                        // row is then filled the same way as row 2.
                                        rc.Cells[index].Range.Text = cell.Range.Text;
                                    }

                                    index++;
                                }
                            }

                            // index now counts rows from 1. Row 1 is skipped as the header and row
                            // n is filled from steps[n - 2]; in the 3-step example, rows 2, 3 and
                            // 4 get steps[0], steps[1] and steps[2].
                            index = 0;
                            foreach (Row row in outermostTable.Rows)
                            {
                                index++;
                                if (index != 1)
                                {
                                    foreach (Cell cell in row.Cells)
                                    {
                                        ReplaceTemplateTagsS(cell, steps[index - 2], workingDoc);
                                    }
                                }
                            }

                            // Saves the filled rows to disk before the file is closed and
                            // inserted.
                            workingDoc.Save();
                        }
                        else
                        {
                            LoggingManager.Log.Fatal("Table insertion failed: count " + tables.Count);
                        }
                    }
                    catch (Exception err)
                    {
                        // A failure while filling is logged; the working file is still closed and
                        // inserted with whatever was last saved.
                        LoggingManager.Log.Fatal(err.Message, err);
                    }

                    workingDoc.Close(ref missing, ref missing, ref missing);

                    // The target document is made active again after the work in the hidden
                    // instance, then the whole saved working file is inserted at subLocation.
                    document.Activate();
                    subLocation.InsertFile(fullPathWordTemplateTemporal, ref missing, ref missing, ref missing, ref missing);
                }
                catch (Exception err)
                {
                    // Errors such as failing to create or open the working file are logged, and
                    // Word is still quit below.
                    LoggingManager.Log.Fatal(err.Message, err);
                }

                // Quit and GC.Collect run whether or not the insert succeeded; GC.Collect forces
                // collection of the interop wrappers that are no longer referenced.
                oWord.Quit(ref missing, ref missing, ref missing);
                GC.Collect();
            }
        }

        /// <summary>
        /// Rewrites one cell for one step. Only a cell whose text contains both "{{" and "}}" is
        /// passed to ModifyTemplateTextS, and its whole text is replaced by the result. Other
        /// cells, including empty ones, stay unchanged. Only the presence of each marker is
        /// checked, not their order or pairing.
        /// </summary>
        private static void ReplaceTemplateTagsS(Cell cell, TestSteps step, Document tempDoc)
        {
            Range range = cell.Range;
            if (range != null && !string.IsNullOrEmpty(range.Text) && range.Text.Contains("{{") &&
                range.Text.Contains("}}"))
            {
                string content = ModifyTemplateTextS(step, range.Text);
                range.Text = content;
            }
        }

        /// <summary>
        /// Same steps as InsertUploadedTemplateS, applied to test runs: one row per run, Descr ids
        /// built from each run's updated Ticks and id, and cell text produced by
        /// ModifyTemplateTextR. It shares startedWordIds and the temporary file path with the step
        /// version. With no file at TemplateText nothing is inserted, and only a single-table
        /// template is filled.
        /// </summary>
        private static void InsertUploadedTemplateR(TemplatePreferences template, List<TestRuns> runs,
           Range insertRange, Document document)
        {
            object missing = System.Reflection.Missing.Value;
            object endOfDoc = insertRange.End + 1;
            Range subLocation = document.Range(ref endOfDoc, ref endOfDoc);

            // Close the Word processes without a window.
            var wordProcesses = Process.GetProcessesByName("WINWORD");
            // Same rule as the step version: only windowless WINWORD processes whose ids are in
            // startedWordIds are killed.
            if (wordProcesses != null && wordProcesses.Length > 0)
            {
                var wordNoWindow = wordProcesses.Where(p => startedWordIds.Contains(p.Id) && p.MainWindowTitle == "");
                if (wordNoWindow != null)
                {
                    foreach (Process proc in wordNoWindow)
                    {
                        try
                        {
                            proc.Kill();
                        }
                        catch (Exception)
                        {
                            // A process that cannot be ended is left running.
                        }
                    }
                }
            }

            string templatePath = template.TemplateText;

            if (System.IO.File.Exists(templatePath))
            {
                Application oWord = new Application();
                // Records the new hidden instance so that a later call can end it if it is left
                // without a window.
                RecordStartedWord(wordProcesses);
                try
                {
                    object typeMissing = System.Type.Missing;
                    string wordTemplatePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "temp");

                    string fullPathWordTemplateTemporal = System.IO.Path.Combine(wordTemplatePath, "dgffd.doc");

                    if (!System.IO.Directory.Exists(wordTemplatePath))
                    {
                        System.IO.Directory.CreateDirectory(wordTemplatePath);
                    }

                    // Created once when absent, then reused; the content is cleared after opening,
                    // so nothing from a previous call remains.
                    if (!System.IO.File.Exists(fullPathWordTemplateTemporal))
                    {
                        //we need to save the file as doc
                        Microsoft.Office.Interop.Word._Document emptyDoc = new Microsoft.Office.Interop.Word.Document();

                        object saveAsPath = fullPathWordTemplateTemporal;
                        emptyDoc.SaveAs2(ref saveAsPath, ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing,
                           ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing,
                           ref typeMissing, ref typeMissing, ref typeMissing, ref typeMissing);
                        emptyDoc.Close(ref typeMissing, ref typeMissing, ref typeMissing);
                    }

                    object readOnly = false;
                    object visible = false;
                    object oMissing = System.Reflection.Missing.Value;
                    Microsoft.Office.Interop.Word.Document workingDoc = oWord.Documents.Open(fullPathWordTemplateTemporal, ref oMissing, ref readOnly,
                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref visible,
                        ref oMissing, ref oMissing, ref oMissing, ref oMissing);

                    try
                    {
                        //we open the document with the test procedured template
                        //also remove all content just to make sure we are using a clean doc
                        workingDoc.Range(ref oMissing, ref oMissing).Delete();

                        //insert the tempalte into the doc file
                        workingDoc.Range(ref oMissing, ref oMissing).InsertFile(templatePath, ref missing, ref missing, ref missing, ref missing);
                        // Puts the raw template on disk; the InsertFile at the end reads from the
                        // file, not from the open document.
                        workingDoc.Save();

                        Tables tables = workingDoc.Tables;

                        // With no table or with several, the count is logged and the raw template
                        // is inserted unfilled.
                        if (tables.Count == 1)
                        {
                            Table outermostTable = null;
                            foreach (Table table in tables)
                            {
                                outermostTable = table;
                            }

                            //add rows for each of the runs to test.
                            for (int i = 1; i < runs.Count; i++)
                            {
                                // n runs add n - 1 rows at the end; a single run adds none and
                                // uses row 2 alone.
                                outermostTable?.Rows.Add(ref oMissing);
                            }

                            //PATCH - explanation down below
                            try
                            {
                                //add id to the test procedure
                                string templateRowText = outermostTable.Rows[2].Range.Text;

                                // Row 2 text was read before any copying or filling, so the Descr
                                // keeps its placeholders rather than filled values.
                                if (runs.Count > 1)
                                {
                                    // The sorted list replaces runs, so rows are filled in id order
                                    // as well.
                                    runs = runs.OrderBy(o => o.id).ToList();

                                    string runIds = string.Join(":",
                                       runs.Select(r => GetIdAssignment(r.updated.Ticks.ToString(), r.id)));

                                    // With two runs this gives "template:<a>:<b>:<row text>",
                                    // where each id part comes from GetIdAssignment.
                                    outermostTable.Descr = String.Format("{0}:{1}:{2}", templateKW, runIds, templateRowText);
                                }
                                else
                                {
                                    //1 record, with the same ticks+id assignment
                                    outermostTable.Descr = String.Format("{0}:{1}:{2}",
                                       templateKW, GetIdAssignment(runs.FirstOrDefault().updated.Ticks.ToString(), runs.FirstOrDefault().id), templateRowText);
                                }
                            }
                            catch (Exception e)
                            {
                                // Also reached with an empty runs list or a table of fewer than
                                // two rows; the Descr is then left unset.
                                LoggingManager.Log.Fatal($"Table desc failed{e.Message}");
                            }

                            workingDoc.Save();

                            //PATCH: If we have more than 1 record we are going to copy and paste the text
                            //to every row. #1 because of an issue with the template builder which
                            //is not inserting the text if the content is within a table cell.
                            //This is silly but it works. have this hace the template is filled.
                            //2 because the copy past text now works as a template processor reading
                            //what is in the table cell, it is the only why to get compatibility with
                            //old special code Style templates. 

                            Row templateRow = outermostTable.Rows[2];
                            int index = 1;

                            // Only needed with two or more runs: rows 3 onward receive row 2's
                            // text, column by column, before the tags are replaced.
                            if (runs.Count > 1)
                            {
                                foreach (Cell cell in templateRow.Cells)
                                {
                                    for (int i = 3; i <= outermostTable.Rows.Count; i++)
                                    {
                                        Row rc = outermostTable.Rows[i];
                                        // index is the column number, starting at 1 as Word cell
                                        // indexes do.
                                        rc.Cells[index].Range.Text = cell.Range.Text;
                                    }

                                    index++;
                                }
                            }

                            // index now counts rows from 1 instead of columns.
                            index = 0;
                            foreach (Row row in outermostTable.Rows)
                            {
                                index++;
                                if (index != 1)
                                {
                                    foreach (Cell cell in row.Cells)
                                    {
                                        // Row n (n >= 2) is filled from runs[n - 2]; row 1 is the
                                        // header.
                                        ReplaceTemplateTagsR(cell, runs[index - 2], workingDoc);
                                    }
                                }
                            }

                            // Saves the filled rows before the file is closed and inserted.
                            workingDoc.Save();
                        }
                        else
                        {
                            LoggingManager.Log.Fatal("Table insertion failed: count " + tables.Count);
                        }
                    }
                    catch (Exception err)
                    {
                        // A failure here is logged, and the file as last saved is still inserted
                        // below.
                        LoggingManager.Log.Fatal(err.Message, err);
                    }

                    workingDoc.Close(ref missing, ref missing, ref missing);

                    document.Activate();
                    // Inserts the whole working file into the target; only content saved above
                    // appears.
                    subLocation.InsertFile(fullPathWordTemplateTemporal, ref missing, ref missing, ref missing, ref missing);
                }
                catch (Exception err)
                {
                    // Errors in creating, opening or inserting the working file are logged, and
                    // Word is still quit.
                    LoggingManager.Log.Fatal(err.Message, err);
                }

                // Quit and GC.Collect run whether or not the insert succeeded.
                oWord.Quit(ref missing, ref missing, ref missing);
                GC.Collect();
            }
        }

        /// <summary>
        /// Run counterpart of ReplaceTemplateTagsS. Cells containing both "{{" and "}}" get their
        /// full text replaced by ModifyTemplateTextR's result for this run; other cells are left as
        /// they are.
        /// </summary>
        private static void ReplaceTemplateTagsR(Cell cell, TestRuns run, Document tempDoc)
        {
            Range range = cell.Range;
            if (range != null && !string.IsNullOrEmpty(range.Text) && range.Text.Contains("{{") &&
                range.Text.Contains("}}"))
            {
                string content = ModifyTemplateTextR(run, range.Text);
                range.Text = content;
            }
        }
    }
}
