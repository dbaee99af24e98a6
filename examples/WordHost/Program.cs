// Plays Word's part for the add-in and nothing more: it makes the stand-in Word application, hands it to the
// add-in as VSTO's runtime does, starts the add-in (ribbon included), makes a new document, activates, saves and
// closes it, and shuts the add-in down. Under Mono it stops where the first WPF type is needed (the task pane).
using System;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Word;

namespace WordHost
{
    internal static class Program
    {
        private static int Main()
        {
            Application word = new Application();
            FenreNia.ThisAddIn addIn = new FenreNia.ThisAddIn(new ApplicationFactory(), new HostItems(word));
            try
            {
                addIn.RunStartup();
                Console.WriteLine("Add-in started in Word " + word.Version + ", ribbons: " + addIn.Ribbons.Count);
                Document document = word.Documents.Add();
                Console.WriteLine("Document added, documents: " + word.Documents.Count);
                word.RaiseWindowActivate(document, document.ActiveWindow);
                word.RaiseDocumentBeforeSave(document);
                word.RaiseDocumentBeforeClose(document);
                addIn.RunShutdown();
                Console.WriteLine("Add-in shut down");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Stopped: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// What the runtime hands the add-in: the host's application object.
        /// </summary>
        private sealed class HostItems : IServiceProvider
        {
            private readonly Application word;

            public HostItems(Application word)
            {
                this.word = word;
            }

            public object GetService(Type serviceType)
            {
                return serviceType == typeof(Application) ? word : null;
            }
        }
    }
}
