/*
 * Static helpers for the Word add-in clear and highlight Ralbedor content controls, turn service
 * JSON into Value lists, open http or https links and show modal prompt messages. Project ids are
 * tracked in three static lists: ids loaded in this session, ids stored as a JSON array in the
 * active document's projectsIds custom property, and ids whose API loads are still pending.
 * LoadProjectIdsFromDoc reads the property and merges its ids into the loaded list, while
 * AddProjectIdInDocProp rewrites the property with one more id. ClearCache empties the service
 * cache and then reloads from the document. Every field is static, so one copy is shared
 * process-wide rather than held per document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using Ralbedor.Common;
using Ralbedor.DataAccess.Domain;
using FenreNia.UserControls;

namespace FenreNia.Helpers
{
    public class RalbedorHelper
    {
        public static ProjectListItem CurrentProject { get; set; }

        public static bool RefreshProject { get; set; }

        public static bool loadingProjects { get; set; }

        /// <summary>
        /// Holds the prompt window most recently created by ShowPromptMessage; each call replaces
        /// it.
        /// </summary>
        public static PromptWindow window { get; set; }

        public static bool Template_changed { get; internal set; } = false;

        public static bool Refresh_clicked { get; internal set; } = false;

        public static bool TimeStamp_clicked { get; internal set; } = false;

        public static bool Adding_Data_To_Doc { get; internal set; } = false;

        public static bool Disable_Test_Module { get; internal set; } = false;

        /// <summary>
        /// ShowPromptMessage uses this to find the window that should own the prompt dialog.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Empties a content control in order: first fields and equations, then tables, then the
        /// remaining text. A table is deleted when it lies wholly inside the control's range, or in
        /// every case when clearBudgetTable is true. Failures are logged and swallowed, so a caller
        /// cannot tell whether the control was fully cleared.
        /// </summary>
        public static void ClearContentControl(Microsoft.Office.Interop.Word.ContentControl control, bool clearBudgetTable = false)
        {
            try
            {
                if (control.Range.Fields.Count > 0 || control.Range.OMaths.Count > 0)
                {
                    foreach (Microsoft.Office.Interop.Word.Field field in control.Range.Fields)
                        field.Delete();

                    foreach (Microsoft.Office.Interop.Word.OMath oMath in control.Range.OMaths)
                        oMath.Remove();
                }

                foreach (Microsoft.Office.Interop.Word.Table table in control.Range.Tables)
                {
                    // A table counts as inside when it starts at or after the control's start and
                    // ends no later than its end; for a control spanning 100 to 500, a table at
                    // 120 to 480 is deleted, but one at 90 to 480 is kept unless clearBudgetTable
                    // is set.
                    if ((table.Range.Start >= control.Range.Start && !(table.Range.End > control.Range.End)) || (clearBudgetTable))
                    {
                        table.Range.Delete();
                        table.Delete();
                    }
                }

                // Setting the text last removes whatever plain content remains once the fields,
                // equations and tables are gone.
                control.Range.Text = "";
            }
            catch (Exception e)
            {
                LoggingManager.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Turns doubled backslashes into single ones and joins subscript groups; for example x}_{i
        /// becomes x_i, and two backslashes before alpha become one.
        /// </summary>
        public static string CorrectLatexBraces(string latexFormula)
        {
            latexFormula = latexFormula.Replace("\\\\", "\\").Replace("}_{", "_");
            return latexFormula;
        }

        //Workaround to generate Word equations
        public static string GetOmathString(string text)
        {
            // Each autocorrect name found in the text is replaced by its value, one entry after
            // another, so later entries see text already changed by earlier ones.
            foreach (Microsoft.Office.Interop.Word.OMathAutoCorrectEntry autoCorrect in Globals.ThisAddIn.Application.OMathAutoCorrect.Entries)
            {
                if (text.IndexOf(autoCorrect.Name) > 0)
                {
                    text = text.Replace(autoCorrect.Name, autoCorrect.Value);
                }
            }

            return text;
        }

        /// <summary>
        /// Arrays are deserialized straight into a list, and a single JSON object is wrapped in a
        /// one-element list, so callers always receive a list.
        /// </summary>
        public static List<Value> GetValues(Object json)
        {
            List<Value> values = new List<Value>();
            // A JSON array arrives from the service as a JArray.
            if (json is Newtonsoft.Json.Linq.JArray || json.GetType().IsArray)
            {
                values = JsonConvert.DeserializeObject<List<Value>>(json.ToString());
            }
            else
            {
                Value value = JsonConvert.DeserializeObject<Value>(json.ToString());
                values.Add(value);
            }

            return values;
        }

        /// <summary>
        /// Only controls whose tag starts with ralbedor, blockralbedor or matrixralbedor and ends
        /// with the current user identifier are touched. Each one is unlocked for the change and
        /// locked again afterwards, so it ends up locked whatever its earlier state.
        /// </summary>
        public static void HighlightControl(bool highlight)
        {
            foreach (Microsoft.Office.Interop.Word.ContentControl control in Globals.ThisAddIn.Application.ActiveDocument.Content.ContentControls)
            {
                if (!String.IsNullOrWhiteSpace(control.Tag))
                {
                    if (control.Tag.StartsWith("ralbedor") ||
                        control.Tag.StartsWith("blockralbedor") ||
                        control.Tag.StartsWith("matrixralbedor"))
                    {
                        if (control.Tag.EndsWith(ThisAddIn.UserIdentifier))
                        {
                            control.LockContents = false;
                            if (highlight)
                            {
                                Color color = Color.FromArgb(255, 207, 158);
                                // Word expects the colour packed as R + 256 × G + 65536 × B; here
                                // 255 + 52992 + 10354688 gives 10407935.
                                WdColor wdColor = (WdColor)(color.R + 0x100 * color.G + 0x10000 * color.B);
                                control.Range.Font.Shading.BackgroundPatternColor = wdColor;
                                control.Range.Shading.BackgroundPatternColor = wdColor;
                            }
                            else
                            {
                                // Automatic colour takes the highlight off both shading layers
                                // that the other branch sets.
                                control.Range.Font.Shading.BackgroundPatternColor = Microsoft.Office.Interop.Word.WdColor.wdColorAutomatic;
                                control.Range.Shading.BackgroundPatternColor = Microsoft.Office.Interop.Word.WdColor.wdColorAutomatic;
                            }
                            control.LockContents = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only absolute http or https URIs: the well-formed check rejects malformed
        /// strings before parsing, and the scheme test excludes other schemes such as file or
        /// mailto.
        /// </summary>
        public static bool IsValidUri(string uri)
        {
            if (!Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                return false;
            Uri tmp;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out tmp))
                return false;
            return tmp.Scheme == Uri.UriSchemeHttp || tmp.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// The link is handed to the system's default handler only when IsValidUri accepts it;
        /// other links are ignored without any message.
        /// </summary>
        public static void OpenLink(String linkURL)
        {
            try
            {
                string linkToOpen = linkURL;

                if (IsValidUri(linkToOpen))
                {
                    System.Diagnostics.Process.Start(linkToOpen);
                }
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                // Among Win32 errors, only this code produces a prompt; any other Win32 error is
                // dropped silently.
                if (noBrowser.ErrorCode == -2147467259)
                {
                    ShowPromptMessage(noBrowser.Message);
                }
            }
            catch (System.Exception other)
            {
                ShowPromptMessage(other.Message);
            }
        }

        /// <summary>
        /// Empties the service cache, then rereads project ids from the active document. With clear
        /// set to false, the loaded-id list is kept and the stored domain name is read as well.
        /// </summary>
        public static void ClearCache(bool clear = true)
        {
            Ralbedor.Services.RalbedorCacheStore.Clear();
            LoadProjectIdsFromDoc(clear);
        }

        #region Multiple Ralbedor Projects

        /// <summary>
        /// Ids of projects loaded in this session; AddLoadedProjectId keeps it free of duplicates.
        /// GetLoadedProjectsIds returns this same list object, so changes made by callers affect
        /// it.
        /// </summary>
        static List<int> loadedProjectsIds { get; set; } = new List<int>();

        /// <summary>
        /// Stores the Ids of Projects that have Documents
        /// </summary>
        static List<int> docProjectsIds { get; set; } = new List<int>();

        public static bool CheckProjectsLoaded(int projectId)
        {
            return loadedProjectsIds.FindIndex(id => id == projectId) > -1;
        }

        public static List<int> GetLoadedProjectsIds()
        {
            return loadedProjectsIds;
        }

        /// <summary>
        /// The id is added only if absent, so repeated calls with the same id leave a single entry.
        /// </summary>
        public static List<int> AddLoadedProjectId(int projectsId)
        {

            if (loadedProjectsIds.FindIndex(id => id == projectsId) < 0)

            {
                loadedProjectsIds.Add(projectsId);
            }

            return loadedProjectsIds;
        }

        static string projectsIdsProp { get; } = "projectsIds";

        /// <summary>
        /// Rewrites the active document's projectsIds property: the current ids are read back from
        /// it, the old property is deleted, the id is appended if missing, and the list is stored
        /// again as a JSON string. For example, [3,7] with 9 added is stored as [3,7,9].
        /// </summary>
        public static void AddProjectIdInDocProp(int id)
        {
            Microsoft.Office.Interop.Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            Microsoft.Office.Core.DocumentProperties cdp = doc.CustomDocumentProperties;
            // The list starts from this document's own ids, not those of a document used before.
            docProjectsIds = DocOpened(doc) ?? new List<int>();
            //delete if already exists
            foreach (Microsoft.Office.Core.DocumentProperty prop in cdp)
            {
                if (prop.Name == projectsIdsProp)
                {
                    cdp[projectsIdsProp].Delete();
                }
            }

            if(docProjectsIds.FindIndex(projectsId => id == projectsId) <0)
            {
                docProjectsIds.Add(id);
            }
            var jsonProjIds = JsonConvert.SerializeObject(docProjectsIds);
            cdp.Add(projectsIdsProp, false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, jsonProjIds, System.Reflection.Missing.Value);
           
        }

        /// <summary>
        /// Reads the document's ids into docProjectsIds and merges them into the loaded list,
        /// returning an empty list when the property is missing. With loaded ids 1 and 2 and
        /// document ids 2 and 5, clearCache false leaves 1, 2 and 5 loaded, while clearCache true
        /// leaves 2 and 5.
        /// </summary>
        public static List<int> LoadProjectIdsFromDoc(bool clearCache)
        {
            Microsoft.Office.Interop.Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            Microsoft.Office.Core.DocumentProperties cdp = doc.CustomDocumentProperties;
          
            if (clearCache)
            {
                loadedProjectsIds.Clear();
            }
            // A document without the property has no ids of its own.
            docProjectsIds = new List<int>();
            foreach (Microsoft.Office.Core.DocumentProperty prop in cdp)
            {
                if (prop.Name == projectsIdsProp)
                {
                   docProjectsIds = JsonConvert.DeserializeObject<List<int>>(prop.Value.ToString());
                }

                if(!clearCache)
                {
                    if (prop.Name == docDomainProp)
                    {
                        docStoredDomain = prop.Value.ToString();
                    }

                }

            }

            // The document's projects are loaded with the others, so its fields can be refreshed.
            docProjectsIds.ForEach(id => AddLoadedProjectId(id));
            return docProjectsIds;
        }

        /// <summary>
        /// Ids of projects whose API loads are pending; unlike the loaded list it accepts
        /// duplicates, so one id can appear once per pending load.
        /// </summary>
        static List<int> ApiLoadingProjects = new List<int>();

        public static bool FindLoadingProjectId(int projectId)
        {
            return ApiLoadingProjects.FindIndex(id => id == projectId) > -1;
        }

        public static int CountLoadingProjectIds()
        {
            return ApiLoadingProjects.Count;
        }

        public static void AddLoadingProjectId(int id)
        {
            ApiLoadingProjects.Add(id);
        }

        public static List<int> GetLoadingProjectIds()
        {
            return ApiLoadingProjects;
        }

        /// <summary>
        /// With removeAll set, every occurrence of the id is removed; otherwise only the first one
        /// is. For example, [4,4,6] becomes [6] or [4,6].
        /// </summary>
        public static void RemoveLoadingProjectId(int id, bool removeAll = false)
        {
            if (removeAll)
            {
                ApiLoadingProjects.RemoveAll(projectId => projectId == id);
            }
            else
            {
                ApiLoadingProjects.Remove(id);
            }
        }

        static string docDomainProp { get; } = "DomainName";

        static string docStoredDomain = "";


        /// <summary>
        /// Returns the ids stored in the given document's projectsIds property, or null when the
        /// document has none; AddProjectIdInDocProp turns null into an empty list.
        /// </summary>
        internal static List<int> DocOpened(Microsoft.Office.Interop.Word.Document doc)
        {
            //load projects ids
            List<int> documentProjectIds = null;
            Microsoft.Office.Core.DocumentProperties cdp = doc.CustomDocumentProperties;

            foreach (Microsoft.Office.Core.DocumentProperty prop in cdp)
            {
                if (prop.Name == projectsIdsProp)
                {
                    documentProjectIds = JsonConvert.DeserializeObject<List<int>>(prop.Value.ToString());
                }

                if (prop.Name == docDomainProp)
                {
                    var storedDomain = prop.Value.ToString();
                }
            }

            return documentProjectIds;
        }
        #endregion

        /// <summary>
        /// The dialog is owned by the current foreground window, so CenterOwner centres it over
        /// that window. ShowDialog blocks until the user closes it, and any failure is logged
        /// rather than thrown.
        /// </summary>
        public static void ShowPromptMessage(string message)
        {
            try
            {
                window = new PromptWindow();
                IntPtr handle = GetForegroundWindow();
                var windowInteropHelper = new WindowInteropHelper(window);
                windowInteropHelper.Owner = handle;

                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                window.tbMessage.Text = message;
                window.ShowDialog();
            }
            catch (Exception error)
            {
                LoggingManager.Log.Fatal(error.Message, error);
            }
        }

        #region Unused Methods
        /// <summary>
        /// Clears the grid and rebuilds it from the matrix, with cell values in columns 1 to
        /// number_of_columns and a white splitter spanning every row in column 0 and again in
        /// column number_of_columns + 1. For a 2 by 3 matrix, values fill columns 1 to 3 and the
        /// splitters take columns 0 and 4.
        /// </summary>
        internal static void GenerateMatriGrid(Matrix matrix, System.Windows.Controls.Grid matrixGrid)
        {
            matrixGrid.Children.Clear();
            matrixGrid.RowDefinitions.Clear();
            matrixGrid.ColumnDefinitions.Clear();
            // Generate Matrix from Ralbedor Object

            for (int i = 0; i < matrix.number_of_rows; i++)
            {
                RowDefinition rowDefinition = new RowDefinition();
                matrixGrid.RowDefinitions.Add(rowDefinition);
                for (int j = 0; j < matrix.number_of_columns + 2; j++)
                {
                    ColumnDefinition columnDefinition = new ColumnDefinition();
                    columnDefinition.Width = GridLength.Auto;
                    matrixGrid.ColumnDefinitions.Add(columnDefinition);
                }
            }

            GridSplitter splitter = new GridSplitter();
            splitter.Background = System.Windows.Media.Brushes.White;
            splitter.Width = 2;
            Grid.SetColumn(splitter, 0);
            Grid.SetRowSpan(splitter, matrix.number_of_rows);
            matrixGrid.Children.Add(splitter);

            for (int i = 0; i < matrix.number_of_rows; i++)
            {
                for (int j = 0; j < matrix.number_of_columns; j++)
                {
                    // Each cell entry is passed to GetVali, and the value field of the returned
                    // object becomes the text shown.
                    var value = RalbedorCacheManager.GetVali(matrix.cells[i][j]);

                    TextBlock text = new TextBlock();

                    text.Text = value.value;
                    text.Margin = new Thickness(5, 0, 5, 0);

                    Grid.SetRow(text, i);
                    Grid.SetColumn(text, j + 1);

                    matrixGrid.Children.Add(text);
                }
            }
            GridSplitter splitter2 = new GridSplitter();
            splitter2.Background = System.Windows.Media.Brushes.White;
            splitter2.Width = 2;
            Grid.SetColumn(splitter2, matrix.number_of_columns + 1);
            Grid.SetRowSpan(splitter2, matrix.number_of_rows);
            matrixGrid.Children.Add(splitter2);
        }
        #endregion
    }
}
