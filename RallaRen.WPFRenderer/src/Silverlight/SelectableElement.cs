namespace RallaRen.Silverlight
{
    /// <summary>
    /// Base class for UI elements that can be selected/highlighted.
    /// </summary>
    public abstract class SelectableElement : UIElementObject, ISelectable
    {
        /// <summary>
        /// Attaches a SelectableElementInfo object to the element's Tag property.
        /// </summary>
        /// <param name="selectionIndex">Selection index received as an argument.</param>
        public void RegisterSelectable(int selectionIndex)
        {
            // Tag must hold a SelectableElementInfo before the casts below; any earlier Tag object
            // is replaced. GeneratingObject is inherited from ElementInfo, so readers that expect
            // ElementInfo still work.
            this.VisualElement.Tag = new SelectableElementInfo();
            ((SelectableElementInfo)(this.VisualElement.Tag)).GeneratingObject = this;
            ((SelectableElementInfo)(this.VisualElement.Tag)).SelectionIndex = selectionIndex;
        }

        /// <summary>
        /// The element's value.
        /// </summary>
        public abstract int Id { get; set; }

        /// <summary>
        /// The element's string value.
        /// </summary>
        public abstract string InnerText { get; }

        /// <summary>
        /// The paragraph containing the element.
        /// </summary>
        public abstract UIElementObject ContainingParagraph { get; }
    }
}
