using System.Collections.Generic;
using RallaRen.Silverlight;
using System.Windows;

namespace WPFRenderer.Algorithms
{
    /// <summary>
    /// Build the dictionaries of text objects and elements of a WPF page.
    /// Text objects are ordered by increasing index number (i.e.
    /// the order the objects were parsed) as required by the search algorithm.
    /// </summary>
    internal class SelectableElementsBuilder
    {
        /// <summary>
        /// Index records the registration order, which Process sorts on.
        /// </summary>
        private class TextEntry
        {
            public SelectableElement Object;
            public long ZIndex;
            public int Index;
        }

        private readonly List<TextEntry> _textEntries = new List<TextEntry>();

        private Dictionary<int, ISelectable> _selectableObjects = new Dictionary<int, ISelectable>();
        private Dictionary<int, FrameworkElement> _selectableElements = new Dictionary<int, FrameworkElement>();

        /// <summary>
        /// Cleared by each registration so the dictionaries are rebuilt on the next read.
        /// </summary>
        private bool _isProcessed;

        /// <summary>
        /// Track the current text objects.
        /// </summary>
        /// <param name="obj">Text object to track.</param>
        /// <param name="zIndex">Z-index of the text object.</param>
        public void RegisterSelectableElement(SelectableElement obj, long zIndex)
        {
            // Index equals the count before the add, so entries are numbered 0, 1, 2 in the order
            // they arrive.
            _textEntries.Add(new TextEntry
            {
                Object = obj,
                ZIndex = zIndex,
                Index = _textEntries.Count
            });
            _isProcessed = false;
        }

        /// <summary>
        /// Return the current tracked text objects, sorted as required the search algorithm.
        /// </summary>
        /// <returns>The current tracked objects set, sorted as required by the search algorithm.</returns>
        public Dictionary<int, ISelectable> GetSelectableObjects()
        {
            EnsureProcessed();
            return _selectableObjects;
        }

        /// <summary>
        /// Return the elements of the current tracked text objects, sorted as required the search algorithm.
        /// It is the counterpart of GetSelectableObjects.
        /// </summary>
        /// <returns>The elements of the current tracked objects set, as required by the search algorithm.</returns>
        public Dictionary<int, FrameworkElement> GetSelectableElements()
        {
            EnsureProcessed();
            return _selectableElements;
        }

        /// <summary>
        /// Ensure that the internal index is processed before using it.
        /// Avoid to sort the internal index every time a text object is added.
        /// </summary>
        private void EnsureProcessed()
        {
            if (!_isProcessed)
            {
                Process();
                _isProcessed = true;
            }
        }

        /// <summary>
        /// Do effectively (and once) the sort of the search index, and prepare the two dictionaries
        /// (associating an id of text object with the object itself).
        /// </summary>
        private void Process()
        {
            // Sort by increasing index
            _textEntries.Sort((x, y) => x.Index.CompareTo(y.Index));

            // Reset the two dictionaries
            _selectableObjects.Clear();
            _selectableElements.Clear();

            // Populate the two dictionaries
            var selectableId = 0;
            // Ids are reassigned from 0 on every rebuild, so an object's id can change after later
            // registrations, but the two dictionaries always share the same keys.
            foreach (var e in _textEntries)
            {
                e.Object.RegisterSelectable(selectableId);
                _selectableElements[selectableId] = e.Object.VisualElement;
                // This cast fails at run time if a registered object does not implement
                // ISelectable.
                _selectableObjects[selectableId] = (ISelectable)e.Object;
                selectableId++;
            }
        }

    }
}
