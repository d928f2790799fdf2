namespace RallaRen.Silverlight
{
    /// <summary>
    /// Information attached to a selectable framework element.
    /// </summary>
    internal class SelectableElementInfo : ElementInfo
    {
        /// <summary>
        /// The index of the selectable element in ContentElement's selection ruler.
        /// </summary>
        public int SelectionIndex;
    }
}
