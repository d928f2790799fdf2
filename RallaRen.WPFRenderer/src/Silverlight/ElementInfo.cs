namespace RallaRen.Silverlight
{
    /// <summary>
    /// Information attached to a framework element with its Tag property.
    /// </summary>
    internal class ElementInfo
    {
        /// <summary>
        /// The UIElementObject that generated the framework element.
        /// </summary>
        public UIElementObject GeneratingObject;
    }
}
