/*
 * Event data carrying a percentage and a text description; nothing here limits the percentage's
 * range.
 */
using System;

namespace RallaRen.Longitude.Administration.ReportGenerator
{
    //Progress event args declaration
    public class ReportProgressEventArgs : EventArgs
    {
        public int ProgressPercent { get; set; }
        public string ProgressDescription { get; set; }
    }
}
