using System.Collections.Generic;
using Microsoft.Office.Core;

namespace Ralbedor.DataAccess.Domain
{
    /// <summary>
    /// A chart type the analysis editor offers: the Office type written into a chart block's tag and its name.
    /// </summary>
    public class ChartTypes
    {
        public string Name { get; set; }
        public XlChartType xlType { get; set; }

        /// <summary>
        /// Every type ChartManager.InsertChart can write into a chart block's tag.
        /// </summary>
        public static List<ChartTypes> GetChartTypes()
        {
            return new List<ChartTypes>
            {
                new ChartTypes { Name = "Pie", xlType = XlChartType.xlPie },
                new ChartTypes { Name = "Bar", xlType = XlChartType.xlColumnClustered },
                new ChartTypes { Name = "Line", xlType = XlChartType.xlLine },
                new ChartTypes { Name = "Area", xlType = XlChartType.xlArea },
                new ChartTypes { Name = "Radar", xlType = XlChartType.xlRadar }
            };
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
