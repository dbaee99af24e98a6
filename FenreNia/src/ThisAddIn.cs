using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Tools;
using Ralbedor.Common;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using Ralbedor.Services;
using FenreNia.Helpers;
using Word = Microsoft.Office.Interop.Word;

namespace FenreNia
{
    /// <summary>
    /// The class Word starts. It restores what the panes read before any pane exists, gives each
    /// document its task pane and follows Word's document and window events.
    /// </summary>
    public partial class ThisAddIn
    {
        /// <summary>
        /// The suffix of every content-control tag: user and domain of the session.
        /// </summary>
        internal static string UserIdentifier { get; set; } = string.Empty;

        /// <summary>
        /// Allows the automatic update check; any closed prompt turns it off for the session.
        /// </summary>
        internal static bool versionUpdatePrompt = true;

        /// <summary>
        /// The add-in's version in three parts, as the server's latest version is given.
        /// </summary>
        internal static string assemblyVersion = string.Empty;

        internal static string AddinVersion = string.Empty;

        internal RalbedorRibbon Ribbon { get; set; }

        internal UserPreferences UserPreference { get; private set; } = new UserPreferences();

        /// <summary>
        /// The major version of Word, e.g. 16 for "16.0".
        /// </summary>
        internal int WordVersion { get; private set; }

        private readonly Dictionary<Word.Document, CustomTaskPane> taskPanes = new Dictionary<Word.Document, CustomTaskPane>();

        /// <summary>
        /// The pane of the active document, made hidden when it has none yet; null with no document open.
        /// </summary>
        internal CustomTaskPane ActiveTaskPane
        {
            get
            {
                if (Application.Documents.Count == 0)
                    return null;
                return GetTaskPane(Application.ActiveDocument);
            }
        }

        internal void ShowTaskPane()
        {
            CustomTaskPane pane = ActiveTaskPane;
            if (pane != null)
                pane.Visible = true;
        }

        internal void HideTaskPane()
        {
            CustomTaskPane pane = ActiveTaskPane;
            if (pane != null)
                pane.Visible = false;
        }

        internal bool IsTaskPaneVisible()
        {
            CustomTaskPane pane = ActiveTaskPane;
            return pane != null && pane.Visible;
        }

        /// <summary>
        /// After a sign-in in one pane, every other pane follows the new session.
        /// </summary>
        internal void SendReloadNotificationToALL()
        {
            CustomTaskPane active = ActiveTaskPane;
            foreach (CustomTaskPane pane in taskPanes.Values.Where(p => p != active).ToList())
            {
                ((RalbedorTaskPaneContainer)pane.Control).RalbedorTaskPane.RelogingRalbedor();
            }
        }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            UserIdentifier = RalbedorServicesManager.GetUserIdentifier();
            assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            AddinVersion = "Version " + assemblyVersion;
            AuthRepository authRepository = new AuthRepository();
            UserPreference = authRepository.GetUserPreferences();
            ValiManager.UpdateValiPreferences(authRepository.GetValiPreferences());
            WordVersion = (int)double.Parse(Application.Version, CultureInfo.InvariantCulture);

            Application.DocumentOpen += Application_DocumentOpen;
            ((Word.ApplicationEvents4_Event)Application).NewDocument += Application_DocumentOpen;
            Application.WindowActivate += Application_WindowActivate;
            Application.DocumentBeforeSave += Application_DocumentBeforeSave;
            Application.DocumentBeforeClose += Application_DocumentBeforeClose;

            // Word raises no open event for the documents that were open before the add-in started.
            foreach (Word.Document doc in Application.Documents)
            {
                GetTaskPane(doc);
            }
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            new AuthRepository().SaveUserPreferences(UserPreference);
            BlockManager.DeleteTempFiles();
        }

        private void Application_DocumentOpen(Word.Document doc)
        {
            GetTaskPane(doc);
        }

        private void Application_WindowActivate(Word.Document doc, Word.Window wn)
        {
            RalbedorTaskPaneContainer container = (RalbedorTaskPaneContainer)GetTaskPane(doc).Control;
            Ribbon?.UpdateShowHideRibbon(container);
        }

        /// <summary>
        /// Each save records a version of the document's Ralbedor fields in the document itself,
        /// once the cache holds the values to compare.
        /// </summary>
        private void Application_DocumentBeforeSave(Word.Document doc, ref bool saveAsUI, ref bool cancel)
        {
            if (RalbedorServicesManager.AuthenticationResults == null || RalbedorCacheManager.CacheLoadStatus != CacheLoadStatus.Completed)
                return;
            try
            {
                HistoryManager.ReadDocumentVersionHistory(doc);
                HistoryManager.AddVersionHistoryToDocument(doc);
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }

        private void Application_DocumentBeforeClose(Word.Document doc, ref bool cancel)
        {
            CustomTaskPane pane;
            if (taskPanes.TryGetValue(doc, out pane))
            {
                ((RalbedorTaskPaneContainer)pane.Control).RalbedorTaskPane.RemoveContentControlEvents(doc);
                CustomTaskPanes.Remove(pane);
                taskPanes.Remove(doc);
            }
        }

        /// <summary>
        /// The pane of a document, made hidden at its first use. The projects the document names
        /// are added to the projects the cache loads, and fetched at once when the load has finished.
        /// </summary>
        private CustomTaskPane GetTaskPane(Word.Document doc)
        {
            CustomTaskPane pane;
            if (taskPanes.TryGetValue(doc, out pane))
                return pane;

            RalbedorTaskPaneContainer container = new RalbedorTaskPaneContainer(doc);
            pane = CustomTaskPanes.Add(container, "Ralbedor", doc.ActiveWindow);
            pane.Width = 520;
            pane.Visible = false;
            pane.VisibleChanged += (s, e) => Ribbon?.UpdateShowHideRibbon(container);
            taskPanes[doc] = pane;

            List<int> projectIds = RalbedorHelper.DocOpened(doc);
            if (projectIds != null)
            {
                // Once the cache has loaded, nothing else fetches the projects of a document opened later.
                bool cacheLoaded = RalbedorCacheManager.CacheLoadStatus == CacheLoadStatus.Completed;
                projectIds.Where(id => !RalbedorHelper.CheckProjectsLoaded(id)).ToList().ForEach(id =>
                {
                    if (cacheLoaded)
                        new RalbedorCacheLoader(null, null, false).ReloadProject(id, false);
                    RalbedorHelper.AddLoadedProjectId(id);
                });
            }
            container.RalbedorTaskPane.IsRalbeDorDoc = projectIds != null;
            container.RalbedorTaskPane.AddContentControlEvents(doc);
            return pane;
        }

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }
    }
}
