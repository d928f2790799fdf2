using System.Collections.Generic;

namespace WPFRenderer
{
    /// <summary>
    /// This class is used to compute the current value of z-index during the playback of the XML logs.
    /// </summary>
    public class XmlZIndexTracker
    {
        /// <summary>
        /// Counts the number of times a z-index container was started.
        /// This counter exists so we know when a z-index container was ended.
        /// </summary>
        private int _containerDepthCounter;

        /// <summary>
        /// The queue containing z-index containers that are currently opened/not closed.
        /// </summary>
        private readonly Stack<ZIndexContainerRef> _zIndexes = new Stack<ZIndexContainerRef>();

        private class ZIndexContainerRef
        {
            /// <summary>
            /// Depth of the container relative to the top level container.
            /// </summary>
            public int Depth;

            /// <summary>
            /// Z-index value stored in this container.
            /// </summary>
            public long ZIndex;
        }

        /// <summary>
        /// Records a new z-index container.
        /// </summary>
        /// <param name="zIndex">z-index value of the new container (if `null` it will still count the depth used to compute when an existing container ends, but no z-index container will be opened)</param>
        public void OnZIndexContainerStart(long? zIndex)
        {
            // A null z-index opens no entry, so CurrentZIndex keeps the value of the nearest
            // enclosing container that had one.
            if (zIndex != null)
            {
                _zIndexes.Push(new ZIndexContainerRef
                {
                    Depth = _containerDepthCounter,
                    ZIndex = zIndex.Value
                });
            }
            // Depth is counted for every start, with or without a z-index, so each end can be
            // matched to its start.
            _containerDepthCounter++;
        }

        /// <summary>
        /// Records the end of a z-index container.
        /// </summary>
        public void OnZIndexContainerEnd()
        {
            _containerDepthCounter--;
            // An entry is popped only when the depth falls back to the level at which it was
            // pushed; for example, a z-index pushed at depth 1 survives the end of a nested
            // container at depth 2 and is popped when depth returns to 1.
            if (_zIndexes.Count > 0 && _zIndexes.Peek().Depth == _containerDepthCounter)
            {
                _zIndexes.Pop();
            }
        }

        /// <summary>
        /// Returns the currently applicable value of z-index.
        /// </summary>
        public long CurrentZIndex
        {
            get
            {
                // Outside any container with a z-index the value is 0.
                if (_zIndexes.Count > 0)
                {
                    return _zIndexes.Peek().ZIndex;
                }
                else
                {
                    return 0;
                }
            }
        }
    }
}
