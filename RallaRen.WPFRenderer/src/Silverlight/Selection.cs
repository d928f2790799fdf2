using System.Windows;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Rectangular selection in a page.
    /// </summary>
    internal class Selection
    {
        /// <summary>
        /// Initializes a Selection instance.
        /// </summary>
        /// <param name="pivot">The selection's pivot point.</param>
        public Selection(Point pivot)
        {
            // Pivot and current start at the same point, so a bare click is a zero-size selection
            // until Current moves.
            m_pivot = pivot;
            m_current = pivot;
            State = SelectionState.Click;
        }

        /// <summary>
        /// The selection's state.
        /// </summary>
        public SelectionState State;

        /// <summary>
        /// Gets or sets the selection's pivot point.
        /// </summary>
        public Point Pivot
        {
            get
            {
                return m_pivot;
            }
            set
            {
                // Once State is Done the pivot is frozen; the attempted change is dropped and only
                // a message box is shown.
                if (State != SelectionState.Done)
                    m_pivot = value;
                else
                    MessageBox.Show("Can't modify finished selection!");
            }
        }

        /// <summary>
        /// Gets or sets the selection's current point.
        /// </summary>
        public Point Current
        {
            get
            {
                return m_current;
            }
            set
            {
                // Same freeze rule as Pivot: a Done selection keeps its last current point.
                if (State != SelectionState.Done)
                    m_current = value;
                else
                    MessageBox.Show("Can't modify finished selection!");
            }
        }

        /// <summary>
        /// String representation of the Selection object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Output looks like "pivot x current - State".
            return string.Format("{0} x {1} - {2}", Pivot, Current, State.ToString());
        }

        private Point m_pivot;
        private Point m_current;
    }
}
