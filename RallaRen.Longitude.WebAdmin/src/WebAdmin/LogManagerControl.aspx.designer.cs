namespace WebAdmin {
    using RallaRen.Longitude.LogParsing;
    
    public partial class LogManagerControl : System.Web.UI.UserControl {
        
        /// <summary>
        /// Holds up to maxImportLogsCount dates; each item's value is parsed back into a DateTime
        /// on postback.
        /// </summary>
        protected global::System.Web.UI.WebControls.ListBox logDatesListBox;
        
        protected global::System.Web.UI.UpdatePanel LogLinkUpdatePanel;
        
        /// <summary>
        /// Hidden until a date is processed; RenderViewLogLink makes it visible and wires its click
        /// handler.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlAnchor viewLogLink;
        
        protected global::System.Web.UI.UpdatePanel MainUpdatePanel;
        
        protected global::System.Web.UI.WebControls.Label importedDocsCountLabel;
        
        protected global::System.Web.UI.WebControls.Label failedDocsCountLabel;
        
        protected global::System.Web.UI.WebControls.Label conversionDurationLabel;
        
        protected global::System.Web.UI.UpdateProgress viewUpdateProgress;
        
        /// <summary>
        /// Shown only after a failure; the control then keeps the last message for the rest of the
        /// request.
        /// </summary>
        protected global::System.Web.UI.WebControls.Label errorDisplayLabel;
    }
}
