using System;

namespace RallaRen.Longitude.WebAdmin.Mvc.Models
{
    /// <summary>The date range of the Excel statistics report and the error of the last attempt.</summary>
    public class ReportGenerationViewModel
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Error { get; set; }
    }
}
