/*
 * Brings run and step blocks held in Word content controls in line with given lists of runs and
 * steps, in one of three layouts picked from the control's tag: child controls in a list, a named
 * table, or a template table. UpdateAllRuns and UpdateAllSteps remove entries for items no longer
 * given, add those not yet present, and pass kept items to UpdateSingleRun or UpdateSingleStep to
 * rewrite their fields. In tables, Descr holds colon-separated entries from GetIdAssignment that
 * must stay aligned with the rows, so every removed or added row also removes or appends an entry.
 * Refreshes of kept rows depend on the shared RalbedorHelper click flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

using Ralbedor.Common;

namespace FenreNia.Helpers {
    internal partial class TestProcedureManager {

        /// <summary>
        /// Reconciles the runs shown in contentControl with runs. The branch is picked by the
        /// control's tag, and a tag that is none of list, table or template leaves the document
        /// unchanged. Unlike UpdateSingleRun, this method catches no exceptions, so a failing Word
        /// call here reaches the caller.
        /// </summary>
        private static void UpdateAllRuns(Document doc, ContentControl contentControl, List<Ralbedor.DataAccess.Domain.TestRuns> runs) {
            // The children are gathered once and shared with every UpdateSingleRun call from the
            // list and table branches, so the control is not walked again for each run.
            List<ContentControl> childContentControls = GetChildContentControls(contentControl);
            // Ids of runs already in the document, read from the child tags. A tag without a run
            // id gives -1, which is dropped, and Distinct keeps one entry per run because a run
            // can own several child controls.
            List<int> includedRuns = childContentControls.Select(c => GetIdFromRun(c.Tag)).Distinct().Where(x => x != -1).ToList();
            // Runs that are given but have no controls yet; only the list branch fills this.
            List<Ralbedor.DataAccess.Domain.TestRuns> missingRuns = new List<Ralbedor.DataAccess.Domain.TestRuns>();
            string ccTag = contentControl.Tag;

            // In the list layout, each given run that is already present is rewritten in place and
            // struck from includedRuns. Afterwards includedRuns holds only runs that are in the
            // document but no longer given. Example: children for runs 3 and 5 with given runs 5
            // and 7: run 5 is updated, 7 goes to missingRuns and 3 is left to be deleted.
            if (IsList(ccTag)) {
                foreach (Ralbedor.DataAccess.Domain.TestRuns run in runs) {
                    int runId = run.id;
                    if (includedRuns.Contains(runId)) {
                        // rowIndex 0 is passed because lists have no rows; UpdateSingleRun's list
                        // branch does not read it.
                        UpdateSingleRun(doc, contentControl, run, 0, childContentControls);
                        includedRuns.Remove(runId);
                    } else {
                        missingRuns.Add(run);
                    }
                }

                // Delete(true) removes each control together with its contents, so the run's text
                // goes with it. The controls are looked up in the list gathered before any change.
                if (includedRuns.Count > 0) {
                    foreach (int runId in includedRuns) {
                        List<ContentControl> runCCs = FindCCsWithId(childContentControls, runId);
                        // The null-safe count skips ids for which FindCCsWithId returns null or an
                        // empty list.
                        if ((runCCs?.Count ?? 0) > 0) {
                            runCCs.ForEach(cc => cc.Delete(true));
                        }
                    }
                }

                if (missingRuns.Count > 0) {
                    // New runs are inserted after the last child left after the removals above
                    // that carries a run id. FindLast returns null when no child has an id, so
                    // this line needs at least one run entry left to work.
                    Range lastRunRange = GetChildContentControls(contentControl).FindLast(c => GetIdFromRun(c.Tag) != -1).Range;
                    // The runs are appended in id order. Each insert returns the range to use as
                    // the anchor for the next one, and firstOnward starts each run past the
                    // previous one's last control, as in InsertRunCollection.
                    missingRuns.Sort((x, y) => x.id.CompareTo(y.id));
                    // firstOnward is shared static state. It is put back to false once the loop
                    // ends, so it is set only for the inserts made here.
                    firstOnward = true;
                    foreach (Ralbedor.DataAccess.Domain.TestRuns r in missingRuns) {
                        // The range each insert returns becomes the anchor for the next run, so
                        // the sorted ids land one after another in ascending order.
                        lastRunRange = InsertIndividualRun(lastRunRange, r, false);
                    }
                    firstOnward = false;
                }
            } else if (IsTable(ccTag)) {
                // The table layout acts only when the control holds at least one table. Every
                // table not named tableKW is deleted along with its range text, and the one named
                // tableKW is kept as the table to reconcile.
                if (contentControl.Range.Tables.Count > 0) {
                    Table table = null;
                    foreach (Table t in contentControl.Range.Tables) {
                        if (GetTableName(t) != tableKW) {
                            t.Range.Delete();
                            t.Delete();
                        } else {
                            table = t;
                        }
                    }

                    // Rows are kept, removed and added against the given runs. The blanked list
                    // fields under the table keep the ids they had when the table was made.
                    includedRuns = runs.Select(x => x.id).ToList();
                    // Ids of given runs that already have a row, used after the loop to find runs
                    // that still need new rows.
                    List<int> rowReqs = new List<int>();
                    // A copy is walked, as deleting a row from the live collection skips the
                    // row after it.
                    foreach (Row row in table.Rows.Cast<Row>().ToList()) {
                        // Row 1 is the header and is never matched. For each body row, the Descr
                        // entry at the position equal to the row's index gives the tick count and
                        // run id stored for that row.
                        if (row.Index != 1) {
                            // Descr is split again for every row because a deletion below removes
                            // one entry and one row together, shifting the later entries and rows
                            // down by one in step. Example: after row 2 is deleted, the old row 3
                            // reports index 2 and reads the entry that has just moved to position
                            // 2.
                            string[] descrArr = table.Descr.Split(':');
                            long rowTick = GetTickFromAssignID(descrArr[row.Index]);
                            int rowId = GetIdFromAssignID(descrArr[row.Index]);
                            // The cached run supplies the current updated time. If the cache has
                            // no such run, updated is null and the tick comparison below is false.
                            Ralbedor.DataAccess.Domain.TestRuns rowRun = RalbedorCacheManager.GetTestRun(rowId);
                            long? updated = rowRun?.updated.Ticks;

                            // A row whose run is not among the given runs is removed. Its Descr
                            // entry is taken out first, while row.Index still points at it, and
                            // then the row itself is deleted.
                            if (!includedRuns.Contains(rowId)) {
                                List<string> descrs = table.Descr.Split(':').ToList();
                                descrs.RemoveAt(row.Index);
                                table.Descr = string.Join(":", descrs);
                                row.Delete();

                            } else { //exists
                                // The row's run is counted as present so that no second row is
                                // added for it below.
                                rowReqs.Add(rowId);
                                // The row is rewritten when the run changed after the stored ticks
                                // and a refresh was asked for, or whenever the time-stamp flag is
                                // set. Example: with stored ticks 100 and the run updated at 150
                                // ticks, Refresh_clicked true rewrites the row; if both flags are
                                // false, the row is left alone.
                                if ((updated > rowTick && RalbedorHelper.Refresh_clicked) || RalbedorHelper.TimeStamp_clicked) {
                                    UpdateSingleRun(doc, contentControl, rowRun, row.Index, childContentControls, table);
                                }
                            }
                        }
                    }

                    // Rows minus the header should equal the number of given runs. If they
                    // differ, every given run that has no row yet gets a new row and a matching
                    // Descr entry, which keeps Descr's order the same as the row order.
                    if ((table.Rows.Count - 1) != includedRuns.Count) {
                        // New rows follow the order of the given runs and go below the kept rows.
                        foreach (int r in includedRuns.Where(x => rowReqs.Contains(x) == false)) {
                            // The run is read back from the cache by id rather than taken from
                            // runs. If the cache has none, reading its id inside UpdateSingleRun
                            // throws and is logged there, leaving the new row blank.
                            Ralbedor.DataAccess.Domain.TestRuns run = RalbedorCacheManager.GetTestRun(r);
                            // Rows.Add appends the row at the end of the table, so its index lines
                            // up with the entry appended to Descr next.
                            Row newRow = table.Rows.Add();
                            // The entry comes before the row is filled, as the fill reads it. It
                            // holds no ticks yet, so the fill is not refused as up to date.
                            table.Descr = $"{table.Descr}:{GetIdAssignment("0", r)}";
                            // The new row's index and the already found table are passed, so
                            // UpdateSingleRun fills that row without searching for the table
                            // again.
                            UpdateSingleRun(doc, contentControl, run, newRow.Index, childContentControls, table);
                        }
                    }
                }
            } else if (IsTemplate(ccTag)) {
                // In the template layout, the template id is read from the tag and matched against
                // the cached template preferences. With no match, nothing in the control is
                // changed.
                int templateId = GetTemplateId(ccTag);
                Ralbedor.DataAccess.Domain.TemplatePreferences temp = RalbedorCacheManager.GetCachedTemplatePreferences().FirstOrDefault(tp => tp.TemplateID == templateId);
                if (temp != null) {
                    Table templateTable = null;
                    // Every table that is not named as the template table is removed.
                    foreach (Table table in contentControl.Range.Tables) {
                        if (GetTableName(table) != templateKW) {
                            table.Range.Delete();
                            table.Delete();
                        } else {
                            templateTable = table;
                        }
                    }
                    // Rows are reconciled for the template table of an uploaded template and of
                    // a written one with a table, whose Descr is made the same way. New runs are
                    // not appended to template tables here.
                    if (temp.isUploaded || templateTable != null) {
                        List<int> tableReqs = new List<int>();
                        // A copy of the rows is walked here too, so deleting a row does not skip
                        // the row after it.
                        foreach (Row row in templateTable.Rows.Cast<Row>().ToList()) {
                            // Row 1 is the header and is skipped.
                            if (row.Index != 1) {
                                // descrs is split again on every row, as a removed row takes its
                                // entry out of Descr.
                                string[] descrs = templateTable.Descr.Split(':');
                                // Template entries are offset by one from the row index, unlike in
                                // the table layout, so row 2 reads entry 1. UpdateSingleRun takes
                                // its template text from the last entry.
                                int index = row.Index - 1;
                                long rowTick = GetTickFromAssignID(descrs[index]);
                                int rowId = GetIdFromAssignID(descrs[index]);
                                Ralbedor.DataAccess.Domain.TestRuns rowRun;

                                // includedRuns here still holds the run ids read from the child
                                // control tags at the start, not the ids of runs, so rows are kept
                                // or removed by that set.
                                if (!includedRuns.Contains(rowId)) {
                                    List<string> descr = templateTable.Descr.Split(':').ToList();
                                    descr.RemoveAt(index);
                                    templateTable.Descr = string.Join(":", descr);
                                    // The entry is removed before the row, while row.Index still
                                    // gives its position.
                                    row.Delete();
                                } else {
                                    // If the cache has no run, updated is null, so only
                                    // TimeStamp_clicked can lead to a rewrite, and that call then
                                    // fails inside UpdateSingleRun's try and is logged.
                                    rowRun = RalbedorCacheManager.GetTestRun(rowId);
                                    long? updated = rowRun?.updated.Ticks;

                                    tableReqs.Add(rowId);
                                    // The same tick and flag rule as in the table layout applies.
                                    // The row is filled from the template text by UpdateSingleRun.
                                    if ((updated > rowTick && RalbedorHelper.Refresh_clicked) || RalbedorHelper.TimeStamp_clicked) {
                                        UpdateSingleRun(doc, contentControl, rowRun, row.Index, childContentControls, templateTable);
                                    }
                                }

                            }
                        }
                    }

                }

            }


        }

        /// <summary>
        /// Writes one run's fields into a list, table or template control. rowIndex selects the
        /// table row for tables and templates, and ccs lets callers reuse child controls they have
        /// already gathered. Any exception is logged and swallowed, so one failed run does not stop
        /// the rest of the refresh.
        /// </summary>
        private static void UpdateSingleRun(Document doc, ContentControl contentControl, Ralbedor.DataAccess.Domain.TestRuns run, int rowIndex = 2, List<ContentControl> ccs = null, Table table = null) {
            // Everything, including reading run.id, is inside the try, so a null run or a failing
            // Word call ends in a logged error rather than a thrown one.
            try {
                string ccTag = contentControl.Tag;
                // The three tag tests are applied in the order list, table, template, so a tag
                // that passes more than one is handled by the first.
                bool isList = IsList(ccTag);
                bool isTable = IsTable(ccTag);
                bool isTemplate = IsTemplate(ccTag);
                // Children are gathered here only when the caller passed none.
                List<ContentControl> childContentControls = IsNull(ccs) ? GetChildContentControls(contentControl) : ccs;
                // areValuesInserted chains the list fields: once AddValue returns false, every
                // later field of this run is skipped. Example: if the status value is not
                // inserted, notes, attachments, run status and tags are not attempted.
                bool areValuesInserted = true;
                int runId = run.id;
                if (isList) {
                    if (IncludeNameR(ccTag)) {
                        // Getters receive false in the list layout and true in the table layout.
                        // Each value is filed under its list keyword together with the run's
                        // updated time and id.
                        string value = GetNameR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rNameKW, runId);
                    }

                    if (IncludeUUTR(ccTag) && areValuesInserted) {
                        string value = GetUUTR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rUUTKW, runId);
                    }

                    if (IncludeTestIdentifierR(ccTag) && areValuesInserted) {
                        string value = GetTestProcedureIdentifierR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rPIdentifierKW, runId);
                    }

                    if (IncludeStepIdentifierR(ccTag) && areValuesInserted) {
                        string value = GetStepIdentifierR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rSIdentifierKW, runId);
                    }

                    if (IncludeTesterR(ccTag) && areValuesInserted) {
                        string value = GetTesterR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rTesterKW, runId);
                    }

                    if (IncludeApproverR(ccTag) && areValuesInserted) {
                        string value = GetApproverR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rApproverKW, runId);
                    }

                    if (IncludeRequirementsR(ccTag) && areValuesInserted) {
                        string value = GetRequirementsR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rRequirementsKW, runId);
                    }

                    if (IncludeStatusR(ccTag) && areValuesInserted) {
                        string value = GetStatusR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rStatusKW, runId);
                    }

                    if (IncludeNotesR(ccTag) && areValuesInserted) {
                        string value = GetNotesR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rNotesKW, runId);
                    }

                    if (IncludeAttachmentsR(ccTag) && areValuesInserted) {
                        string value = GetAttachmentsR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rAttachmentsKW, runId);
                    }

                    if (IncludeRunStatusR(ccTag) && areValuesInserted) {
                        string value = GetApprovedStatusR(run, false);
                        areValuesInserted = AddValue(childContentControls, run.updated, value, rApprovedStatusKW, runId);
                    }

                    if (IncludeTagsR(ccTag) && areValuesInserted) {
                        string value = GetTagsR(run, false);
                        // The result of this last field is not kept, as no field follows it.
                        AddValue(childContentControls, run.updated, value, rTagsKW, runId);
                    }

                } else if (isTable) {
                    // The table layout acts only when the control holds a table.
                    if (contentControl.Range.Tables.Count > 0) {
                        Table t = table;
                        // With no table passed, the control's other tables are deleted and the one
                        // named tableKW is used. Calls from UpdateAllRuns's table branch always
                        // pass the table they already found.
                        if (table == null) {
                            foreach (Table tbl in contentControl.Range.Tables) {
                                if (GetTableName(tbl) != tableKW) {
                                    tbl.Range.Delete();
                                    tbl.Delete();
                                } else {
                                    t = tbl;
                                }
                            }
                        }

                        // Fields are written only when UpdateAvailableTale reports that an update
                        // is due for the row at rowIndex.
                        if (!IsNull(t) && UpdateAvailableTale(t, run.updated, rowIndex)) {

                            // Each field the tag includes is written into the row at rowIndex
                            // under its table keyword, with run.updated passed along with each
                            // value.
                            if (IncludeNameR(ccTag)) {
                                string value = GetNameR(run, true);
                                UpdateTableField(t, run.updated, NameKW, value, rowIndex);
                            }

                            if (IncludeUUTR(ccTag)) {
                                string value = GetUUTR(run, true);
                                UpdateTableField(t, run.updated, UUTKW, value, rowIndex);
                            }

                            if (IncludeTestIdentifierR(ccTag)) {
                                string value = GetTestProcedureIdentifierR(run, true);
                                UpdateTableField(t, run.updated, TPIndetifierKW, value, rowIndex);
                            }

                            if (IncludeStepIdentifierR(ccTag)) {
                                string value = GetStepIdentifierR(run, true);
                                UpdateTableField(t, run.updated, TSIdentifierKW, value, rowIndex);
                            }

                            if (IncludeTesterR(ccTag)) {
                                string value = GetTesterR(run, true);
                                UpdateTableField(t, run.updated, TesterKW, value, rowIndex);
                            }

                            if (IncludeApproverR(ccTag)) {
                                string value = GetApproverR(run, true);
                                UpdateTableField(t, run.updated, ApproverKW, value, rowIndex);
                            }

                            if (IncludeRequirementsR(ccTag)) {
                                string value = GetRequirementsR(run, true);
                                UpdateTableField(t, run.updated, RequirementsKW, value, rowIndex);
                            }

                            if (IncludeStatusR(ccTag)) {
                                string value = GetStatusR(run, true);
                                UpdateTableField(t, run.updated, StatusKW, value, rowIndex);
                            }

                            if (IncludeNotesR(ccTag)) {
                                string value = GetNotesR(run, true);
                                UpdateTableField(t, run.updated, NotesKW, value, rowIndex);
                            }

                            if (IncludeAttachmentsR(ccTag)) {
                                string value = GetAttachmentsR(run, true);
                                UpdateTableField(t, run.updated, AttachmentsKW, value, rowIndex);
                            }

                            if (IncludeRunStatusR(ccTag)) {
                                string value = GetApprovedStatusR(run, true);
                                UpdateTableField(t, run.updated, ApprovedStatusKW, value, rowIndex);
                            }

                            if (IncludeTagsR(ccTag)) {
                                string value = GetTagsR(run, true);
                                UpdateTableField(t, run.updated, TagsKW, value, rowIndex);
                            }
                        }
                    }

                } else if (isTemplate && contentControl.Range.Tables.Count > 0) {
                    // When no table is passed in, other tables are removed and the one named
                    // templateKW is used as the template table.
                    Table templateTable = table;
                    if (table == null) {
                        foreach (Table t in contentControl.Range.Tables) {
                            if (GetTableName(t) != templateKW) {
                                t.Range.Delete();
                                t.Delete();
                            } else {
                                templateTable = t;
                            }

                        }

                    }

                    // The template text is the last Descr entry. Word's end-of-cell marks and line
                    // feeds become '|', the text is split into one piece per cell, and the last
                    // two pieces are dropped. Example: A, end-of-cell mark, B, end-of-cell mark,
                    // end-of-row mark becomes "A|B||", which splits into A, B and two empty pieces
                    // and leaves A and B.
                    string[] row = templateTable.Descr.Split(':').Reverse().FirstOrDefault().Replace("\r\u0007", "|").Replace("\u0007\r", "|").Replace("\n", "|").Split('|').Reverse().Skip(2).Reverse().ToArray();
                    // Cells are matched to pieces by ColumnIndex, which starts at 1. A cell whose
                    // piece is empty keeps its current text.
                    foreach (Cell cell in templateTable.Rows[rowIndex].Cells) {
                        if (row[cell.ColumnIndex - 1] != "") {
                            // ModifyTemplateTextR turns the template piece into this run's text,
                            // which replaces the whole cell content.
                            cell.Range.Text = ModifyTemplateTextR(run, row[cell.ColumnIndex - 1]);
                        }
                    }
                }
            } catch (Exception e) {
                // Only the message and the exception are logged, and the caller carries on with
                // its next run or row.
                LoggingManager.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Performs the same reconciliation as UpdateAllRuns, but for steps. Ids come from
        /// GetIdFromStep, and missing list entries are ordered by SortStepIdentifiers instead of by
        /// id.
        /// </summary>
        private static void UpdateAllSteps(Document doc, ContentControl contentControl, List<Ralbedor.DataAccess.Domain.TestSteps> steps) {
            List<ContentControl> childContentControls = GetChildContentControls(contentControl);
            // Step ids already present, read from the child tags. The value -1 marks a tag with no
            // step id and is dropped.
            List<int> includedSteps = childContentControls.Select(c => GetIdFromStep(c.Tag)).Distinct().Where(x => x != -1).ToList();
            List<Ralbedor.DataAccess.Domain.TestSteps> missingSteps = new List<Ralbedor.DataAccess.Domain.TestSteps>();
            string ccTag = contentControl.Tag;

            // In the list layout, kept steps are rewritten and struck off. This leaves
            // includedSteps holding the steps to delete and missingSteps holding the steps to add.
            if (IsList(ccTag)) {
                foreach (Ralbedor.DataAccess.Domain.TestSteps step in steps) {
                    int stepId = step.id;
                    if (includedSteps.Contains(stepId)) {
                        // rowIndex 0 is passed as for runs; the list branch does not read it.
                        UpdateSingleStep(doc, contentControl, step, 0, childContentControls);
                        includedSteps.Remove(stepId);
                    } else {
                        missingSteps.Add(step);
                    }
                }

                // Controls of steps that are no longer given are deleted together with their
                // contents.
                if (includedSteps.Count > 0) {
                    foreach (int stepId in includedSteps) {
                        List<ContentControl> stepCCs = FindCCsWithId(childContentControls, stepId);
                        if ((stepCCs?.Count ?? 0) > 0) {
                            stepCCs.ForEach(cc => cc.Delete(true));
                        }
                    }
                }

                if (missingSteps.Count > 0) {
                    // As for runs, the anchor is the last remaining child that carries a step id.
                    Range lastStepRange = GetChildContentControls(contentControl).FindLast(c => GetIdFromStep(c.Tag) != -1).Range;
                    // Missing steps are sorted by identifier and appended one after another, each
                    // after the range returned by the previous insert and past its last control.
                    SortStepIdentifiers(missingSteps);
                    // firstOnward stays set only for these inserts and is cleared after the loop.
                    firstOnward = true;
                    foreach (Ralbedor.DataAccess.Domain.TestSteps s in missingSteps) {
                        // Each insert returns the range after which the next step goes.
                        lastStepRange = InsertIndividualStep(lastStepRange, s, false);
                    }
                    firstOnward = false;
                }
            } else if (IsTable(ccTag)) {
                // The table layout matches the run table branch: other tables are deleted and the
                // one named tableKW is kept.
                if (contentControl.Range.Tables.Count > 0) {
                    Table table = null;
                    foreach (Table t in contentControl.Range.Tables) {
                        if (GetTableName(t) != tableKW) {
                            t.Range.Delete();
                            t.Delete();
                        } else {
                            table = t;
                        }
                    }

                    // As for runs, rows are decided against the given steps.
                    includedSteps = steps.Select(x => x.id).ToList();
                    // Ids of given steps that already have rows.
                    List<int> rowReqs = new List<int>();
                    foreach (Row row in table.Rows.Cast<Row>().ToList()) {
                        if (row.Index != 1) {
                            // The entry position equals the row index. Descr is split again for
                            // every row because each deletion shifts entries and rows together.
                            string[] descrArr = table.Descr.Split(':');
                            long rowTick = GetTickFromAssignID(descrArr[row.Index]);
                            int rowId = GetIdFromAssignID(descrArr[row.Index]);
                            Ralbedor.DataAccess.Domain.TestSteps rowStep = RalbedorCacheManager.GetTestStep(rowId);
                            // A step that is not in the cache gives a null updated, so only
                            // TimeStamp_clicked can then trigger a rewrite.
                            long? updated = rowStep?.updated.Ticks;

                            // The entry is removed first, while row.Index still points at it, and
                            // then the row is deleted.
                            if (!includedSteps.Contains(rowId)) {
                                List<string> descrs = table.Descr.Split(':').ToList();
                                descrs.RemoveAt(row.Index);
                                table.Descr = string.Join(":", descrs);
                                row.Delete();

                            } else { //exists
                                rowReqs.Add(rowId);
                                // The row is rewritten when the step changed after the stored
                                // ticks and Refresh_clicked is set, or whenever TimeStamp_clicked
                                // is set.
                                if ((updated > rowTick && RalbedorHelper.Refresh_clicked) || RalbedorHelper.TimeStamp_clicked) {
                                    UpdateSingleStep(doc, contentControl, rowStep, row.Index, childContentControls, table);
                                }
                            }
                        }
                    }

                    // When the body row count differs from the number of given steps, each step
                    // without a row gets an appended row and a Descr entry with zero ticks, so its
                    // first fill goes ahead.
                    if ((table.Rows.Count - 1) != includedSteps.Count) {
                        foreach (int s in includedSteps.Where(x => rowReqs.Contains(x) == false)) {
                            Ralbedor.DataAccess.Domain.TestSteps step = RalbedorCacheManager.GetTestStep(s);
                            Row newRow = table.Rows.Add();
                            // The entry is appended before the fill, as for runs, so it sits at
                            // the new row's index.
                            table.Descr = $"{table.Descr}:{GetIdAssignment("0", s)}";
                            UpdateSingleStep(doc, contentControl, step, newRow.Index, childContentControls, table);
                        }
                    }
                }
            } else if (IsTemplate(ccTag)) {
                // The template layout acts only when cached preferences exist for the template id
                // in the tag.
                int templateId = GetTemplateId(ccTag);
                Ralbedor.DataAccess.Domain.TemplatePreferences temp = RalbedorCacheManager.GetCachedTemplatePreferences().FirstOrDefault(tp => tp.TemplateID == templateId);
                if (temp != null) {
                    Table templateTable = null;
                    // Tables other than the one named templateKW are deleted.
                    foreach (Table table in contentControl.Range.Tables) {
                        if (GetTableName(table) != templateKW) {
                            table.Range.Delete();
                            table.Delete();
                        } else {
                            templateTable = table;
                        }
                    }
                    if (temp.isUploaded || templateTable != null) {
                        List<int> tableReqs = new List<int>();
                        // A copy of the rows is walked, and row 1, the header, is skipped.
                        foreach (Row row in templateTable.Rows.Cast<Row>().ToList()) {
                            if (row.Index != 1) {
                                // As for runs, template Descr entries are offset by one from the
                                // row index, and descrs is split again on every row.
                                string[] descrs = templateTable.Descr.Split(':');
                                // Row 2 reads entry 1, as in the run template branch.
                                int index = row.Index - 1;
                                long rowTick = GetTickFromAssignID(descrs[index]);
                                int rowId = GetIdFromAssignID(descrs[index]);
                                Ralbedor.DataAccess.Domain.TestSteps rowStep;

                                // As for runs, includedSteps still holds the ids from the child
                                // tags. Rows are kept or removed against that set, and steps
                                // without a row are not added.
                                if (!includedSteps.Contains(rowId)) {
                                    List<string> descr = templateTable.Descr.Split(':').ToList();
                                    descr.RemoveAt(index);
                                    templateTable.Descr = string.Join(":", descr);
                                    row.Delete();
                                } else {
                                    rowStep = RalbedorCacheManager.GetTestStep(rowId);
                                    long? updated = rowStep?.updated.Ticks;

                                    tableReqs.Add(rowId);
                                    // The same tick and flag rule as in the table layout decides
                                    // whether the row is rewritten from the template.
                                    if ((updated > rowTick && RalbedorHelper.Refresh_clicked) || RalbedorHelper.TimeStamp_clicked) {
                                        UpdateSingleStep(doc, contentControl, rowStep, row.Index, childContentControls, templateTable);
                                    }
                                }

                            }
                        }
                    }
                }
            }


        }

        /// <summary>
        /// Writes one step's fields into a list, table or template control, with the same row
        /// targeting and logged-and-swallowed exceptions as UpdateSingleRun.
        /// </summary>
        private static void UpdateSingleStep(Document doc, ContentControl contentControl, Ralbedor.DataAccess.Domain.TestSteps s, int rowIndex = 2, List<ContentControl> ccs = null, Table table = null) {
            // Everything sits inside the try, so a null step or a failing Word call is logged
            // rather than thrown.
            try {
                string ccTag = contentControl.Tag;
                bool isList = IsList(ccTag);
                bool isTable = IsTable(ccTag);
                bool isTemplate = IsTemplate(ccTag);
                // Children are gathered only if the caller passed none.
                List<ContentControl> childContentControls = IsNull(ccs) ? GetChildContentControls(contentControl) : ccs;
                // As for runs, the first false from AddValue stops the remaining list fields.
                // Example: if the details value is not inserted, requirements through updated are
                // skipped.
                bool areValuesInserted = true;
                int stepId = s.id;
                if (isList) {
                    if (IncludeTestIdentifierS(ccTag)) {
                        string value = GetTestIdentifierS(s, false);
                        // Step getters receive false in the list layout and true in the table
                        // layout. Each value is filed under its step keyword together with the
                        // step's updated time and id.
                        areValuesInserted = AddValue(childContentControls, s.updated, value, sPIdentifierKW, stepId);
                    }

                    if (IncludeStepIdentifierS(ccTag) && areValuesInserted) {
                        string value = GetStepIdentifierS(s, false);
                        areValuesInserted = AddValue(childContentControls, s.updated, value, sSIdentifierKW, stepId);
                    }

                    if (IncludeTitleS(ccTag) && areValuesInserted) {
                        string value = GetTitleS(s, false);
                        areValuesInserted = AddValue(childContentControls, s.updated, value, sTitleKW, stepId);
                    }

                    if (IncludeDetailsS(ccTag) && areValuesInserted) {
                        string value = GetDetailsS(s, false);
                        areValuesInserted = AddValue(childContentControls, s.updated, value, sDetailsKW, stepId);
                    }

                    if (IncludeRequirementsS(ccTag) && areValuesInserted) {
                        string value = GetRequirementsS(s, false);
                        areValuesInserted = AddValue(childContentControls, s.updated, value, sRequirementsKW, stepId);
                    }

                    if (IncludeSubStepsS(ccTag) && areValuesInserted) {
                        string value = GetSubStepS(s, false);
                        areValuesInserted = AddValue(childContentControls, s.updated, value, sSubStepsKW, stepId);
                    }

                    if (IncludeAttachmentsS(ccTag) && areValuesInserted) {
                        string value = GetAttachmentsS(s, false);
                        areValuesInserted = AddValue(childContentControls, s.updated, value, sAttachmentsKW, stepId);
                    }

                    if (IncludeStepTagsS(ccTag) && areValuesInserted) {
                        string value = GetTagsS(s, false);
                        areValuesInserted = AddValue(childContentControls, s.updated, value, sTagsKW, stepId);
                    }

                    if (IncludeCreatedS(ccTag) && areValuesInserted) {
                        string value = GetCreatedS(s, false);
                        areValuesInserted = AddValue(childContentControls, s.updated, value, sCreatedKW, stepId);
                    }

                    if (IncludeUpdatedS(ccTag) && areValuesInserted) {
                        string value = GetUpdatedS(s, false);
                        // The result of this last field is not needed.
                        AddValue(childContentControls, s.updated, value, sUpdatedKW, stepId);
                    }
                } else if (isTable) {
                    // The table layout acts only when the control holds a table.
                    if (contentControl.Range.Tables.Count > 0) {
                        Table t = table;
                        // Without a passed table, other tables are deleted and the one named
                        // tableKW is used.
                        if (table == null) {
                            foreach (Table tbl in contentControl.Range.Tables) {
                                if (GetTableName(tbl) != tableKW) {
                                    tbl.Range.Delete();
                                    tbl.Delete();
                                } else {
                                    t = tbl;
                                }
                            }
                        }

                        // Fields are written only when UpdateAvailableTale reports that an update
                        // is due for this row, and only for the fields the tag includes.
                        if (!IsNull(t) && UpdateAvailableTale(t, s.updated, rowIndex)) {

                            if (IncludeTestIdentifierS(ccTag)) {
                                string value = GetTestIdentifierS(s, true);
                                UpdateTableField(t, s.updated, TPIndetifierKW, value, rowIndex);
                            }

                            if (IncludeStepIdentifierS(ccTag)) {
                                string value = GetStepIdentifierS(s, true);
                                UpdateTableField(t, s.updated, TSIdentifierKW, value, rowIndex);
                            }

                            if (IncludeTitleS(ccTag)) {
                                string value = GetTitleS(s, true);
                                UpdateTableField(t, s.updated, TitleKW, value, rowIndex);
                            }

                            if (IncludeDetailsS(ccTag)) {
                                string value = GetDetailsS(s, true);
                                // The details value is written under TextKW.
                                UpdateTableField(t, s.updated, TextKW, value, rowIndex);
                            }

                            if (IncludeRequirementsS(ccTag)) {
                                string value = GetRequirementsS(s, true);
                                UpdateTableField(t, s.updated, RequirementsKW, value, rowIndex);
                            }

                            if (IncludeSubStepsS(ccTag)) {
                                string value = GetSubStepS(s, true);
                                UpdateTableField(t, s.updated, SubStepsKW, value, rowIndex);
                            }

                            if (IncludeAttachmentsS(ccTag)) {
                                string value = GetAttachmentsS(s, true);
                                UpdateTableField(t, s.updated, AttachmentsKW, value, rowIndex);
                            }

                            if (IncludeStepTagsS(ccTag)) {
                                string value = GetTagsS(s, true);
                                UpdateTableField(t, s.updated, TagsKW, value, rowIndex);
                            }

                            if (IncludeCreatedS(ccTag)) {
                                string value = GetCreatedS(s, true);
                                UpdateTableField(t, s.updated, CreatedKW, value, rowIndex);
                            }

                            if (IncludeUpdatedS(ccTag)) {
                                string value = GetUpdatedS(s, true);
                                UpdateTableField(t, s.updated, UpdatedKW, value, rowIndex);
                            }
                        }
                    }

                } else if (isTemplate && contentControl.Range.Tables.Count > 0) {
                    // With no table passed, the templateKW table is found and the others are
                    // deleted, as for runs.
                    Table templateTable = table;
                    if (table == null) {
                        foreach (Table t in contentControl.Range.Tables) {
                            if (GetTableName(t) != templateKW) {
                                t.Range.Delete();
                                t.Delete();
                            } else {
                                templateTable = t;
                            }
                        }
                    }

                    // The pieces come from the last Descr entry, with cell marks, row marks and
                    // line feeds turned into separators and the trailing two pieces dropped, as in
                    // UpdateSingleRun.
                    string[] row = templateTable.Descr.Split(':').Reverse().FirstOrDefault().Replace("\r\u0007", "|").Replace("\u0007\r", "|").Replace("\n", "|").Split('|').Reverse().Skip(2).Reverse().ToArray();
                    // Each non-empty piece is turned into step text by ModifyTemplateTextS and
                    // replaces the text of the cell matched by ColumnIndex, which starts at 1.
                    foreach (Cell cell in templateTable.Rows[rowIndex].Cells) {
                        if (row[cell.ColumnIndex - 1] != "") {
                            cell.Range.Text = ModifyTemplateTextS(s, row[cell.ColumnIndex - 1]);
                        }
                    }
                }
            } catch (Exception e) {
                // The exception is logged and swallowed, so the caller goes on to its next step or
                // row.
                LoggingManager.Log.Error(e.Message, e);
            }
        }

    }
}
