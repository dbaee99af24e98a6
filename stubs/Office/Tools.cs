// Stand-in for the Office host: the VSTO runtime (Microsoft.Office.Tools and its Word part) that loads
// the add-in, hands it the host application and keeps its custom task panes. The runtime belongs to
// the host and is not rebuilt here. A host program drives the add-in with AddInBase.RunStartup and
// RunShutdown, as the runtime does when Word loads and unloads it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools
{
    /// <summary>Creates the runtime's objects for an add-in.</summary>
    public class Factory
    {
        private readonly RibbonFactory ribbonFactory = new RibbonFactory();

        public RibbonFactory GetRibbonFactory() => ribbonFactory;

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider,
            string primaryCookie, string identifier, object containerComponent) => new CustomTaskPaneCollection();
    }

    /// <summary>The base of an add-in's entry class.</summary>
    public class AddInBase
    {
        private readonly IServiceProvider serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            this.serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>The ribbons made by CreateRibbonObjects when the add-in started.</summary>
        public IList<IRibbonExtension> Ribbons { get; } = new List<IRibbonExtension>();

        protected virtual void Initialize()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        /// <summary>The host's object of the given type, asked from the service provider the host passed in.</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)serviceProvider?.GetService(type);

        /// <summary>By default, one of each ribbon class the add-in's assembly declares (of the types that load).</summary>
        protected virtual IRibbonExtension[] CreateRibbonObjects()
        {
            Type[] types;
            try
            {
                types = GetType().Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(IsRibbonClass).Select(t => (IRibbonExtension)Activator.CreateInstance(t, true)).ToArray();
        }

        private static bool IsRibbonClass(Type t)
        {
            try
            {
                return typeof(RibbonBase).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            }
            catch (TypeLoadException)
            {
                // A class whose fields need a framework this machine lacks (WPF under Mono) is not made.
                return false;
            }
        }

        /// <summary>What the runtime does when the host loads the add-in: initialise, make the ribbons, start, load the ribbons.</summary>
        public void RunStartup()
        {
            Initialize();
            foreach (var ribbon in CreateRibbonObjects())
            {
                Ribbons.Add(ribbon);
            }
            FinishInitialization();
            foreach (var ribbon in Ribbons.OfType<RibbonBase>())
            {
                ribbon.RaiseLoad();
            }
        }

        /// <summary>What the runtime does when the host unloads the add-in.</summary>
        public void RunShutdown() => OnShutdown();
    }

    /// <summary>A pane docked beside a document window, hosting a WinForms control.</summary>
    public class CustomTaskPane
    {
        private bool visible;

        internal CustomTaskPane(UserControl control)
        {
            Control = control;
            Width = control.Width;
        }

        public UserControl Control { get; }
        public int Width { get; set; }

        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;
    }

    public class CustomTaskPaneCollection
    {
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        public int Count => panes.Count;

        public CustomTaskPane Add(UserControl control, string title, object window = null)
        {
            var pane = new CustomTaskPane(control);
            panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane) => panes.Remove(customTaskPane);
    }
}

namespace Microsoft.Office.Tools.Word
{
    /// <summary>The runtime's factory for Word add-ins.</summary>
    public class ApplicationFactory : Microsoft.Office.Tools.Factory
    {
    }
}

namespace Microsoft.Office.Tools.Word.Extensions
{
    /// <summary>Where the runtime's extension methods for Word's objects live; the add-in imports the namespace and calls none.</summary>
    public static class DocumentExtensions
    {
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>Keeps the runtime's namespace, which the add-in imports and calls nothing from.</summary>
    internal static class NamespaceMarker
    {
    }
}
