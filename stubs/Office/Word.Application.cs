// Stand-in for the Office host: Word's application, documents, windows and selection
// (Microsoft.Office.Interop.Word) as the add-in calls them. Word is a host program and is not rebuilt
// here. Adding, opening, saving, activating and closing documents raise Word's events as Word does;
// a host program can also raise any of them itself with the Raise... methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    public delegate void ApplicationEvents4_DocumentOpenEventHandler(Document Doc);
    public delegate void ApplicationEvents4_NewDocumentEventHandler(Document Doc);
    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);
    public delegate void ApplicationEvents4_DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);
    public delegate void ApplicationEvents4_WindowActivateEventHandler(Document Doc, Window Wn);

    public interface _Application
    {
        void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
        void Quit(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null);
    }

    public interface ApplicationEvents4_Event
    {
        event ApplicationEvents4_NewDocumentEventHandler NewDocument;
    }

    public class Application : _Application, ApplicationEvents4_Event
    {
        private Document activeDocument;

        public Application()
        {
            Documents = new Documents(this);
        }

        public Documents Documents { get; }
        public string Version { get; set; } = "16.0";
        public OMathAutoCorrect OMathAutoCorrect { get; } = new OMathAutoCorrect();

        /// <summary>The document last added, opened or activated; null once none is open.</summary>
        public Document ActiveDocument => activeDocument;
        public Selection Selection => activeDocument?.ActiveWindow.Selection;

        public event ApplicationEvents4_DocumentOpenEventHandler DocumentOpen;
        public event ApplicationEvents4_NewDocumentEventHandler NewDocument;
        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;
        public event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
        public event ApplicationEvents4_WindowActivateEventHandler WindowActivate;

        public void RaiseDocumentOpen(Document Doc) => DocumentOpen?.Invoke(Doc);

        public void RaiseNewDocument(Document Doc) => NewDocument?.Invoke(Doc);

        /// <summary>Returns true when a handler cancelled the close.</summary>
        public bool RaiseDocumentBeforeClose(Document Doc)
        {
            bool cancel = false;
            DocumentBeforeClose?.Invoke(Doc, ref cancel);
            return cancel;
        }

        /// <summary>Returns true when a handler cancelled the save.</summary>
        public bool RaiseDocumentBeforeSave(Document Doc, bool SaveAsUI = false)
        {
            bool cancel = false;
            DocumentBeforeSave?.Invoke(Doc, ref SaveAsUI, ref cancel);
            return cancel;
        }

        public void RaiseWindowActivate(Document Doc, Window Wn) => WindowActivate?.Invoke(Doc, Wn);

        /// <summary>Makes the document the active one, raising WindowActivate when it changes.</summary>
        internal void Activate(Document document)
        {
            if (activeDocument == document) return;
            activeDocument = document;
            if (document != null)
            {
                RaiseWindowActivate(document, document.ActiveWindow);
            }
        }

        internal void Closed(Document document)
        {
            Documents.Items.Remove(document);
            if (activeDocument == document)
            {
                activeDocument = null;
                Activate(Documents.Items.LastOrDefault());
            }
        }

        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => Quit();

        public void Quit(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            foreach (var document in Documents.Items.ToList())
            {
                document.Close();
            }
        }
    }

    public class Documents : IEnumerable
    {
        private readonly Application application;
        internal readonly List<Document> Items = new List<Document>();

        internal Documents(Application application)
        {
            this.application = application;
        }

        public int Count => Items.Count;

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        /// <summary>A new blank document, made active; raises NewDocument.</summary>
        public Document Add(object Template = null, object NewTemplate = null, object DocumentType = null, object Visible = null)
        {
            var document = new Document(application);
            application.RaiseNewDocument(document);
            return document;
        }

        public Document Open(object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform) => Open(FileName);

        /// <summary>
        /// Opens a file written by Document.SaveAs2 (its text), made active; raises DocumentOpen.
        /// The document is then saved back to the same file.
        /// </summary>
        public Document Open(object FileName, object ConfirmConversions = null, object ReadOnly = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null,
            object WritePasswordTemplate = null, object Format = null, object Encoding = null, object Visible = null,
            object OpenAndRepair = null, object DocumentDirection = null, object NoEncodingDialog = null, object XMLTransform = null)
        {
            string path = Path.GetFullPath((string)FileName);
            string text = File.ReadAllText(path);
            var document = new Document(application) { FullName = path };
            document.Content.Text = Document.FromFileText(text);
            application.RaiseDocumentOpen(document);
            return document;
        }
    }

    /// <summary>The window showing a document, with its selection.</summary>
    public class Window
    {
        internal Window(Document document)
        {
            Selection = new Selection(document);
        }

        internal Selection Selection { get; }
    }

    /// <summary>The insertion point or highlighted text of a window.</summary>
    public class Selection
    {
        private readonly Range span;

        internal Selection(Document document)
        {
            span = new Range(document, 0, 0);
        }

        public Range Range => new Range(span.Document, span.Start, span.End);
        public int Start { get => span.Start; set => span.Start = value; }
        public int End { get => span.End; set => span.End = value; }
        public string Text { get => span.Text; set => span.Text = value; }
        public ContentControl ParentContentControl => span.ParentContentControl;

        public int Move(ref object Unit, ref object Count) => Move(Unit, Count);

        /// <summary>
        /// Collapses the selection (to its end when moving forward, its start when moving back) and
        /// moves it by Count characters, or by Count lines, each taken as a paragraph. Returns the
        /// number of units moved.
        /// </summary>
        public int Move(object Unit = null, object Count = null)
        {
            var unit = Unit == null || Unit is System.Reflection.Missing ? WdUnits.wdCharacter : (WdUnits)Convert.ToInt32(Unit);
            int count = Count == null || Count is System.Reflection.Missing ? 1 : Convert.ToInt32(Count);
            string text = span.Document.Chars.ToString();
            int last = text.Length - 1;
            int position = count >= 0 ? span.End : span.Start;
            int moved = 0;
            if (unit == WdUnits.wdLine)
            {
                for (; moved < Math.Abs(count); moved++)
                {
                    int next = count > 0
                        ? text.IndexOf('\r', position) + 1
                        : (position < 2 ? 0 : text.LastIndexOf('\r', position - 2) + 1);
                    if (next == position || next > last || (count > 0 && next == 0)) break;
                    position = next;
                }
                if (count < 0) moved = -moved;
            }
            else
            {
                int target = Math.Max(0, Math.Min(last, position + count));
                moved = target - position;
                position = target;
            }
            span.SetRange(position, position);
            return moved;
        }

        /// <summary>Deletes the selected text, or the character before the insertion point.</summary>
        public void TypeBackspace()
        {
            int start = span.Start == span.End ? Math.Max(0, span.Start - 1) : span.Start;
            span.Document.Replace(start, span.End, string.Empty);
        }
    }

    public class OMathAutoCorrectEntry
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>Word's math autocorrect list: "\alpha" and its like with the symbol each stands for; Word fills it, the stand-in's is empty.</summary>
    public class OMathAutoCorrect
    {
        public bool UseOutsideOMath { get; set; }
        public OMathAutoCorrectEntries Entries { get; } = new OMathAutoCorrectEntries();
    }

    public class OMathAutoCorrectEntries : IEnumerable
    {
        private readonly List<OMathAutoCorrectEntry> items = new List<OMathAutoCorrectEntry>();

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
