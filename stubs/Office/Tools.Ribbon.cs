// Stand-in for the Office host: the VSTO ribbon runtime (Microsoft.Office.Tools.Ribbon) that the
// add-in's ribbon designer code builds on. The runtime belongs to the host and is not rebuilt here.
// A host program loads a ribbon with RibbonBase.RaiseLoad.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools.Ribbon
{
    public interface IRibbonExtension
    {
    }

    public enum RibbonControlIdType
    {
        Custom = 0,
        Office = 1
    }

    public class RibbonControlId
    {
        public RibbonControlIdType ControlIdType { get; set; }
    }

    public class RibbonUIEventArgs : EventArgs
    {
    }

    public class RibbonControlEventArgs : EventArgs
    {
    }

    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    /// <summary>Makes the ribbon's controls and remembers the ribbons made with it.</summary>
    public class RibbonFactory
    {
        public IList<RibbonBase> Ribbons { get; } = new List<RibbonBase>();

        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonToggleButton CreateRibbonToggleButton() => new RibbonToggleButton();
        public RibbonLabel CreateRibbonLabel() => new RibbonLabel();
    }

    /// <summary>What every ribbon element has: a name, a label, visibility and layout calls.</summary>
    public class RibbonComponent
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool Visible { get; set; } = true;

        public void SuspendLayout()
        {
        }

        public void ResumeLayout(bool performLayout = true)
        {
        }

        public void PerformLayout()
        {
        }
    }

    public class RibbonTab : RibbonComponent
    {
        public RibbonControlId ControlId { get; } = new RibbonControlId();
        public IList<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
    }

    public class RibbonGroup : RibbonComponent
    {
        public IList<RibbonComponent> Items { get; } = new List<RibbonComponent>();
    }

    public class RibbonLabel : RibbonComponent
    {
    }

    public class RibbonButton : RibbonComponent
    {
        public RibbonControlSize ControlSize { get; set; } = RibbonControlSize.RibbonControlSizeRegular;
        public System.Drawing.Image Image { get; set; }
        public bool ShowImage { get; set; }

        public event RibbonControlEventHandler Click;
    }

    public class RibbonToggleButton : RibbonButton
    {
        public bool Checked { get; set; }
    }

    /// <summary>The base of a ribbon designed for the add-in.</summary>
    public class RibbonBase : Component, IRibbonExtension
    {
        public RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
            factory?.Ribbons.Add(this);
        }

        public RibbonFactory Factory { get; }
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public string Name { get; set; }
        public string RibbonType { get; set; }

        public event RibbonUIEventHandler Load;

        /// <summary>What Office does when it shows the ribbon the first time.</summary>
        public void RaiseLoad() => Load?.Invoke(this, new RibbonUIEventArgs());

        public void SuspendLayout()
        {
        }

        public void ResumeLayout(bool performLayout = true)
        {
        }
    }

    /// <summary>The add-in's ribbons, looked up by class.</summary>
    public class RibbonCollectionBase
    {
        private readonly RibbonFactory factory;

        protected RibbonCollectionBase(RibbonFactory factory)
        {
            this.factory = factory;
        }

        protected T GetRibbon<T>() where T : RibbonBase => factory.Ribbons.OfType<T>().FirstOrDefault();
    }
}
