/*
 * One line of the log: when it happened, its level, its text and a brush for drawing the level.
 */
using System;
using System.Windows.Media;

namespace ServiceMonitorPro.Wpf.Models
{
    public class LogEntry
    {
        public DateTime Time { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public Brush LevelBrush { get; set; }
    }
}
