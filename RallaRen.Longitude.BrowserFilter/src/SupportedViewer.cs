namespace RallaRen.DocumentPreview.WebControls
{
    /// <summary>
    /// Viewer a browser rule selects, named by the "support" attribute of an Expression in
    /// UserAgentsList.xml. None: the browser gets no preview; Invalid: the rule is malformed.
    /// </summary>
    public enum SupportedViewer
    {
        None,
        HTML,
        Invalid
    }
}
