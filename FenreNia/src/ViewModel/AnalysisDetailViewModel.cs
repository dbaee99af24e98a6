/*
 * Wraps a tree of AnalysisTreeNodeItem data objects in a matching tree of view models for display.
 * Constructing the root walks the whole item tree at once, creating one view model per item and
 * linking each to its parent, so later changes to an item's Children list are not seen. Each node
 * passes through the item's fields, picks an icon from its flags and block type, and keeps its own
 * expanded and selected state; expanding a node also expands every ancestor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using Ralbedor.DataAccess.Domain;

namespace FenreNia.ViewModel
{
    public class AnalysisDetailViewModel
    {
        /// <summary>
        /// Raw BlockType values that ItemImage compares against to pick the image and chart icons.
        /// </summary>
        private const int ImageBlockType = 20;
        private const int ChartBlockType = 60;

        readonly ReadOnlyCollection<AnalysisDetailViewModel> _children;
        readonly AnalysisDetailViewModel _parent;
        readonly AnalysisTreeNodeItem _Analyses;
        bool _isExpanded;
        bool _isSelected;
        /// <summary>
        /// Static, so each icon is created once and shared by every node.
        /// </summary>
        private static BitmapImage _imageIcon = new BitmapImage(new Uri("/FenreNia;component/Resources/image.png", UriKind.Relative));
        private static BitmapImage _chartIcon = new BitmapImage(new Uri("/FenreNia;component/Resources/chart.png", UriKind.Relative));
        private static BitmapImage _tableIcon = new BitmapImage(new Uri("/FenreNia;component/Resources/table.png", UriKind.Relative));
        private static BitmapImage _analysesImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/analysis.png"));
        private static BitmapImage _analysesValiImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/vali.png"));
        private static BitmapImage _analysesTextValiImg = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/textvali.png"));

        public AnalysisDetailViewModel(AnalysisTreeNodeItem analysis) : this(analysis, null)
        {
        }
        /// <summary>
        /// Private: only the public constructor, with a null parent, and the recursion below create
        /// nodes, so Parent is null only at the root.
        /// </summary>
        AnalysisDetailViewModel(AnalysisTreeNodeItem analysis, AnalysisDetailViewModel parent)
        {
            _Analyses = analysis;
            _parent = parent;

            // The item's Children must not be null or the query throws; the item's own constructor
            // supplies an empty list, which ends the recursion at leaves. ToList fixes the child
            // set at this point.
            _children =
                new ReadOnlyCollection<AnalysisDetailViewModel>(
                        (from child in _Analyses.Children
                         select new AnalysisDetailViewModel(child, this))
                        .ToList<AnalysisDetailViewModel>());
        }

        public ReadOnlyCollection<AnalysisDetailViewModel> Children
        {
            get { return _children; }
        }
        public string Name
        {
            get { return _Analyses.Name; }
        }
        /// <summary>
        /// A plain cast: a value with no matching BLOCK_TYPES member is returned as is, without
        /// error.
        /// </summary>
        public BLOCK_TYPES BlockType
        {
            get { return (BLOCK_TYPES)_Analyses.BlockType; }
        }

        public BitmapImage ItemImage
        {
            get
            {
                // Flags are checked before BlockType, so a flagged node gets its flag icon
                // whatever its type. With both flags false: BlockType 60 gives the chart icon, 20
                // the image icon, any other positive value such as 35 the table icon, and 0 or a
                // negative value the analysis icon.
                if (_Analyses.IsAnalysisVali)
                    return _analysesValiImg;
                else if (_Analyses.IsAnalysisTextVali)
                    return _analysesTextValiImg;
                else if (_Analyses.BlockType > 0)
                    if (_Analyses.BlockType == ImageBlockType)
                        return _imageIcon;
                    else if (_Analyses.BlockType == ChartBlockType)
                        return _chartIcon;
                    else
                        return _tableIcon;
                else
                    return _analysesImg;
            }
        }
        public bool IsExpanded
        {
            get { return _isExpanded; }
            // Setting false changes only this node; setting true walks the parent chain, each
            // ancestor setting itself true in turn. No change notification is raised.
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                }
                // Expand all the way up to the root.
                if (_isExpanded && _parent != null)
                    _parent.IsExpanded = true;
            }
        }
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                }
            }
        }

        public bool IsBlock { get { return _Analyses.IsBlock; } }

        public bool IsAnalysisVali { get { return _Analyses.IsAnalysisVali; } }

        public bool IsAnalysisTextVali { get { return _Analyses.IsAnalysisTextVali; } }

        public int NodeID { get { return _Analyses.Id; } }
        public string URL { get { return _Analyses.URL; } }
        public AnalysisDetailViewModel Parent { get { return _parent; } }
    }
}
namespace FenreNia.ViewModel
{
    public class AnalysisTreeNodeItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ProjectId { get; set; }
        public int AnalysisId { get; set; }
        public bool IsBlock { get; set; }
        public bool IsAnalysisVali { get; set; }
        public bool IsAnalysisTextVali { get; set; }
        public int BlockType { get; set; }
        public string URL { get; set; }
        public int TotalBlocks { get; set; }
        public List<AnalysisTreeNodeItem> Children { get; set; }

        /// <summary>
        /// Children starts as an empty list so a new item is a leaf and view-model construction can
        /// iterate it.
        /// </summary>
        public AnalysisTreeNodeItem()
        {
            Children = new List<AnalysisTreeNodeItem>();
        }
    }
}
