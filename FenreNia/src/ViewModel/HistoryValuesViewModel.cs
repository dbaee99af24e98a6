/*
 * Flat record of one history entry: workspace, name, description, timestamp and a colour held as
 * text.
 */
using System;

namespace FenreNia.ViewModel
{
    public class HistoryValuesViewModel
    {
        public int ID { get; set; }
        public string Workspace { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime Timestamp { get; set; }
        public string Color { get; set; }
    }
}
