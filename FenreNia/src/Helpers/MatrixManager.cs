/*
 * Places matrices into the active Word document as rich-text content controls that hold built-up
 * equations, and rewrites those equations later. Each control's tag, built by GetNewMatrixTag,
 * carries the matrix id, five display flags and the user identifier. MatrixValues reads those
 * flags by position to assemble linear-format equation text from cached cell values. Every writer
 * then applies the math AutoCorrect entries and calls BuildUp. Insertion and UpdateMatrix lock the
 * control themselves afterwards, while RefreshSingleMatrixComponent unlocks and relocks around
 * RefreshMatrixContent, the step that looks the matrix up again by its tagged id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using Word = Microsoft.Office.Interop.Word;

namespace FenreNia.Helpers
{
    /// <summary>
    /// Matrix Manager Helper class
    /// The purpose of this class is for handling Matrixs inside Word doc
    /// </summary>
    public class MatrixManager
    {
        /// <summary>
        /// Inserts the matrix at current location.
        /// </summary>
        /// <param name="matrix"> The Embedded matrix. </param>
        public static void InsertMatrixAtCurrenLocation(Ralbedor.DataAccess.Domain.Matrix matrix)
        {
            Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            // The insertion flag is raised before any document work and lowered only after the
            // catch, so it is cleared even when a step below throws and is logged.
            RalbedorHelper.Adding_Data_To_Doc = true;

            try
            {
                if (matrix != null && doc != null)
                {
                    Word.Selection selection = doc.Application.Selection;
                    Word.Range range = selection.Range;
                    range.Start = range.Start;
                    range.End = range.End;
                    // range2 refers to the same Range object as range, so the moves made below
                    // also shift where the content control is added.
                    object range2 = range;

                    if (range.ParentContentControl != null)
                    {
                        // When the surrounding control is locked or holds inline shapes, the
                        // insertion point is moved just past that control's end instead of staying
                        // inside it.
                        if (range.ParentContentControl.LockContents == true || range.ParentContentControl.Range.InlineShapes.Count > 0)
                        {
                            // Any failure while moving is swallowed, and the control is then added
                            // at the original selection.
                            try
                            {
                                // Example: the parent ends at 120 and the selection at 100, so the
                                // selection moves 21 characters, one past the parent's end, and
                                // range collapses to that point.
                                int newIndex = (range.ParentContentControl.Range.End - selection.End) + 1;
                                selection.Move(Microsoft.Office.Interop.Word.WdUnits.wdCharacter, newIndex);
                                range.Start = selection.End;
                                range.End = range.Start;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    var contentControl = doc.ContentControls.Add(
                        Microsoft.Office.Interop.Word.WdContentControlType.wdContentControlRichText,
                        ref range2);
                    // These flags show the matrix name, the cell values and their units, and hide
                    // cell names and formulas, so a new matrix reads as name=[\matrix(values with
                    // units)].
                    contentControl.Tag = MatrixManager.GetNewMatrixTag(matrix.id.ToString(), true, true, true, false, false);
                    Word.Application app = Globals.ThisAddIn.Application;
                    // Starting the selection at the control makes range3 span from the control's
                    // start to the selection end, which is where the equation text is written.
                    selection.Start = contentControl.Range.Start;

                    // Lets the math AutoCorrect entries apply to text that is not yet inside an
                    // equation.
                    app.OMathAutoCorrect.UseOutsideOMath = true;
                    Word.Range range3 = selection.Range;
                    range3.Text = MatrixValues(matrix, contentControl);

                    // Each math AutoCorrect entry name found in the text after its first character
                    // is replaced everywhere with the entry's value before build-up.
                    foreach (Word.OMathAutoCorrectEntry entry in app.OMathAutoCorrect.Entries)
                    {
                        int n = range3.Text.IndexOf(entry.Name);
                        if (n > 0)
                        {
                            range3.Text = range3.Text.Replace(entry.Name, entry.Value);
                        }
                    }

                    // OMaths.Add makes the range an equation, and BuildUp turns the linear
                    // [\matrix(...)] text into a displayed matrix; only the first equation of the
                    // returned range is built up.
                    selection.Range.OMaths.Add(range3).OMaths[1].BuildUp();
                    // Locking comes after every edit; the refresh and update paths unlock the
                    // control before rewriting it.
                    contentControl.LockContents = true;
                    Word.Selection sel = doc.Application.Selection;
                    // Moves the cursor one character past the control's end, so typing continues
                    // outside the locked equation.
                    sel.Move(Microsoft.Office.Interop.Word.WdUnits.wdCharacter, contentControl.Range.End - (selection.Range.End) + 1);
                }
            }
            catch (Exception ex)
            {
                Ralbedor.Common.LoggingManager.Log.Fatal(ex.Message, ex);
            }

            RalbedorHelper.Adding_Data_To_Doc = false;
        }

        /// <summary>
        /// Refresh All matrix with their newest value
        /// </summary>
        /// <param name="currentDoc"></param>
        public static void RefreshAllMatrixComponent(Word.Document currentDoc)
        {
            try
            {
                // A control that fails logs its error inside RefreshSingleMatrixComponent and the
                // loop goes on; only a failure while enumerating ends the loop here.
                foreach (Microsoft.Office.Interop.Word.ContentControl contentControl in currentDoc.Content.ContentControls)
                {
                    RefreshSingleMatrixComponent(currentDoc, contentControl);
                }
            }
            catch (Exception ex)
            {
                Ralbedor.Common.LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Refresh Selected text box only
        /// </summary>
        /// <param name="currentDoc"></param>
        /// <param name="contentConrol"></param>
        public static void RefreshSingleMatrixComponent(Word.Document currentDoc, Word.ContentControl contentConrol)
        {
            try
            {

                // Only controls whose tags were built by GetNewMatrixTag for the current user are
                // refreshed; untagged and foreign controls are left alone.
                if (!string.IsNullOrWhiteSpace(contentConrol.Tag))
                {
                    if (contentConrol.Tag.StartsWith("matrixralbedor"))
                    {
                        if (contentConrol.Tag.EndsWith(ThisAddIn.UserIdentifier))
                        {
                            // Contents are unlocked only for the rewrite. RefreshMatrixContent
                            // logs its own errors, so the relock is still reached after a failed
                            // refresh.
                            contentConrol.LockContents = false;
                            RefreshMatrixContent(currentDoc, contentConrol);
                            contentConrol.LockContents = true;

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Ralbedor.Common.LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Looks the matrix up again by the id in tag piece 1 and replaces the control's equation
        /// with one rebuilt from the current cached values; the caller must have unlocked the
        /// control first.
        /// </summary>
        public static void RefreshMatrixContent(Word.Document currentDoc, Microsoft.Office.Interop.Word.ContentControl matrixControl)
        {
            try
            {
                string[] s = matrixControl.Tag.Split(':');
                if (s.Length >= 3)
                {
                    Ralbedor.DataAccess.Domain.Matrix matrix = RalbedorCacheManager.GetMatrix(s[1]);

                    // With project refresh on, a matrix is skipped only when both its project name
                    // and its project id differ from the current project; a match on either one is
                    // enough.
                    if (RalbedorHelper.RefreshProject == true)
                        if (matrix.project_name != RalbedorHelper.CurrentProject.ProjectName && matrix.project != RalbedorHelper.CurrentProject.ProjectID)
                            return;

                    // A control without any equation is left as it is and is not rebuilt here.
                    if (matrix != null && matrixControl.Range != null && matrixControl.Range.OMaths != null && matrixControl.Range.OMaths.Count > 0)
                    {
                        matrixControl.Range.OMaths[1].Remove();
                        Word.Application app = currentDoc.Application;
                        app.OMathAutoCorrect.UseOutsideOMath = true;
                        // The whole control range is overwritten with fresh linear text, then
                        // AutoCorrect and build-up run as on insertion.
                        Word.Range range3 = matrixControl.Range;
                        range3.Text = MatrixValues(matrix, matrixControl);

                        foreach (Word.OMathAutoCorrectEntry entry in app.OMathAutoCorrect.Entries)
                        {
                            int n = range3.Text.IndexOf(entry.Name);
                            if (n > 0)
                            {
                                range3.Text = range3.Text.Replace(entry.Name, entry.Value);
                            }
                        }
                        matrixControl.Range.OMaths.Add(range3).OMaths[1].BuildUp();
                    }
                }
            }
            catch (Exception ex)
            {
                Ralbedor.Common.LoggingManager.Log.Fatal(ex.Message, ex);
            }
        }

        /// <summary>
        /// Rewrites a control from the matrix object passed in rather than from the cache. Every
        /// equation in the control is removed first, and the display flags still come from the
        /// control's tag.
        /// </summary>
        public static void UpdateMatrix(Word.ContentControl matrixControl, Matrix matrix, Word.Document currentDoc)
        {
            matrixControl.LockContents = false;
            if (matrixControl.Range.OMaths.Count > 0)
            {
                foreach (Word.OMath math in matrixControl.Range.OMaths)
                {
                    math.Remove();
                }
            }
            // The tag check guards MatrixValues, which splits the tag; with a null tag the control
            // keeps only the removal of its equations and stays unlocked.
            if (matrixControl.Tag != null)
            {
                Word.Selection selection = currentDoc.Application.Selection;
                Word.Application app = Globals.ThisAddIn.Application;
                app.OMathAutoCorrect.UseOutsideOMath = true;
                Word.Range r = matrixControl.Range;
                r.Text = MatrixValues(matrix, matrixControl);
                // Any empty pair of parentheses in the built text gets a space inside before
                // AutoCorrect and build-up run.
                r.Text = r.Text.Replace("()", "( )");

                if (r.Text != null)
                {
                    foreach (Word.OMathAutoCorrectEntry entry in app.OMathAutoCorrect.Entries)
                    {
                        int n = r.Text.IndexOf(entry.Name);
                        if (n > 0)
                        {
                            r.Text = r.Text.Replace(entry.Name, entry.Value);
                        }
                    }

                    matrixControl.Range.OMaths.Add(r).OMaths[1].BuildUp();
                }

                matrixControl.LockContents = true;
            }
        }

        /// <summary>
        /// Return string with necesasry information
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="matrixControl"></param>
        /// <returns></returns>
        private static string MatrixValues(Matrix matrix, Word.ContentControl matrixControl)
        {
            // Pieces 2 to 6 are read by position below; piece 1, the id, is not used here.
            string[] tags = matrixControl.Tag.Split(':');
            int numberOfRows = matrix.number_of_rows;
            int numberOfColumns = matrix.number_of_columns;
            // Four parallel bodies are built from the same cells: cell short names, formulas, bare
            // values, and values followed by the matrix unit.
            StringBuilder stringBuilderName = new StringBuilder(), stringBuilderFormulas = new StringBuilder(), stringBuilderIntvalue = new StringBuilder(), stringBuilderValues = new StringBuilder();
            string final = null;
            stringBuilderName = stringBuilderName.Append("(");
            stringBuilderFormulas = stringBuilderFormulas.Append("(");
            stringBuilderIntvalue = stringBuilderIntvalue.Append("(");
            stringBuilderValues = stringBuilderValues.Append("(");
            // Each cell is appended with a trailing '&' column separator. At each row's end the
            // last '&' becomes the '@' row separator, and after all rows the last '@' becomes the
            // closing ')'. Example: rows [a,b] and [c,d] give (a&b@c&d).
            foreach (List<int> rowValiIds in matrix.cells)
            {
                foreach (int valiId in rowValiIds)
                {
                    // Every cell id is resolved through the cache, so the order of rows and cells
                    // in matrix.cells sets the layout.
                    var vali = RalbedorCacheManager.GetVali(valiId);
                    stringBuilderName = stringBuilderName.Append(vali.shortname);
                    stringBuilderFormulas = stringBuilderFormulas.Append(vali.formula);
                    stringBuilderIntvalue = stringBuilderIntvalue.Append(vali.value);
                    stringBuilderValues = stringBuilderValues.Append(vali.value + " " + matrix.unit);
                    stringBuilderName = stringBuilderName.Append("&");
                    stringBuilderFormulas = stringBuilderFormulas.Append("&");
                    stringBuilderIntvalue = stringBuilderIntvalue.Append("&");
                    stringBuilderValues = stringBuilderValues.Append("&");
                }
                // This Replace overload looks only at the last character, so earlier separators in
                // the row stay as they are.
                stringBuilderName.Replace("&", "@", stringBuilderName.Length - 1, 1);
                stringBuilderFormulas.Replace("&", "@", stringBuilderFormulas.Length - 1, 1);
                stringBuilderIntvalue.Replace("&", "@", stringBuilderIntvalue.Length - 1, 1);
                stringBuilderValues.Replace("&", "@", stringBuilderValues.Length - 1, 1);
            }
            stringBuilderName.Replace("@", ")", stringBuilderName.Length - 1, 1);
            stringBuilderFormulas.Replace("@", ")", stringBuilderFormulas.Length - 1, 1);
            stringBuilderIntvalue.Replace("@", ")", stringBuilderIntvalue.Length - 1, 1);
            stringBuilderValues.Replace("@", ")", stringBuilderValues.Length - 1, 1);
            // Underscores in the matrix name are shown as spaces.
            var Name = System.Convert.ToBoolean(tags[2]) == true ? matrix.name.Replace("_", " ") : string.Empty;
            // Tag piece 5 shows cell short names, piece 6 shows formulas, piece 4 shows values
            // with units, and piece 3 shows bare values only when units are off, so the two value
            // forms never appear together.
            var Value = System.Convert.ToBoolean(tags[5]) == true ? "[\\matrix" + (stringBuilderName.ToString()) + "]" : string.Empty;
            var Formula = System.Convert.ToBoolean(tags[6]) == true ? "[\\matrix" + (stringBuilderFormulas.ToString()) + "]" : string.Empty;
            var IntValue = System.Convert.ToBoolean(tags[3]) == true && System.Convert.ToBoolean(tags[4]) == false ? "[\\matrix" + (stringBuilderIntvalue.ToString()) + "]" : string.Empty;
            var Unit = System.Convert.ToBoolean(tags[4]) == true ? "[\\matrix" + (stringBuilderValues.ToString()) + "]" : string.Empty;
            final = Name;

            // An '=' is added only between non-blank parts. Example with name and units on:
            // 'Load=[\matrix(1 kN&2 kN@3 kN&4 kN)]'. With only formulas on, the result is the bare
            // formula matrix with no leading '='.
            if (!string.IsNullOrWhiteSpace(final) && !string.IsNullOrWhiteSpace(Value))
            {
                final += "=";
            }

            final += Value;

            if (!string.IsNullOrWhiteSpace(final) && !string.IsNullOrWhiteSpace(Formula))
            {
                final += "=";
            }

            final += Formula;

            if (!string.IsNullOrWhiteSpace(final) && !string.IsNullOrWhiteSpace(IntValue))
            {
                final += "=";
            }

            final += IntValue;

            if (!string.IsNullOrWhiteSpace(final) && !string.IsNullOrWhiteSpace(Unit))
            {
                final += "=";
            }

            final += Unit;
            // With every flag off, the result is an empty string.
            return final;
        }

        /// <summary>
        /// Builds the hidden tag for a matrix content control.
        /// </summary>
        /// <param name="matrixId"> matrix object Id. </param>
        /// <returns></returns>

        public static string GetNewMatrixTag(string matrixId, bool showname, bool showvalivalue, bool showvaliunit, bool showvaliname, bool showvaliformula)
        {
            // Tag layout is
            // "matrixralbedor:id:showname:showvalivalue:showvaliunit:showvaliname:showvaliformula:user",
            // so indexes 1 to 6 are read by position in MatrixValues and RefreshMatrixContent.
            // Reordering the parameters or the pieces changes what every existing tag means.
            return "matrixralbedor:" + matrixId + ":" + showname + ":" + showvalivalue + ":" + showvaliunit + ":" + showvaliname + ":" + showvaliformula + ":" + ThisAddIn.UserIdentifier;
        }
    }
}
