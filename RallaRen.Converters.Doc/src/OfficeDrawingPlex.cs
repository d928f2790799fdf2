/*
 * Reads a plex from the table stream, which is n+1 four-byte character positions followed by n
 * fixed-size elements, and then answers lookups by position or by index. The constructor seeks to
 * fc, works out n from lcb, and reads the positions and then the elements through one shared
 * reader, so the first element starts right after the last position. Lookups return null, 0 or
 * false rather than throwing when the arrays are missing or an index is out of range.
 */
using System;
using System.IO;
using System.Linq;

namespace RallaRen
{
    internal class OfficeDrawingPlex
    {
        protected const int CP_LENGTH = 4;

        internal int[] _characterPos;
        internal PlexElement[] _elements;

        public OfficeDrawingPlex(Type elementType, int structureLength, InternalFileStream tableStream, uint fc, uint lcb)
        {
            tableStream.Seek(fc, SeekOrigin.Begin);
            InternalFileReader reader = new InternalFileReader(tableStream);
                        
            int n = 0;
            if (structureLength > 0)
            {
                // Each element pairs with one position, and one extra position closes the list.
                // For example, lcb 28 with structureLength 8 gives (28-4)/12 = 2 elements and 3
                // positions, which is 12 + 16 = 28 bytes.
                n = (int)(lcb - CP_LENGTH) / (structureLength + CP_LENGTH);
            }
            else
            {
                n = (int)(lcb - CP_LENGTH) / CP_LENGTH;
            }

            GetCharacterPositions(reader, n);
            ReadElements(elementType, structureLength, reader, n);
        }

        private void GetCharacterPositions(InternalFileReader reader, int n)
        {
            _characterPos = new int[n + 1];
            for (int i = 0; i < n + 1; i++)
            {
                int t = reader.ReadInt32();
                // Negative positions are stored as 0, so they also match lookups for position 0.
                if (t < 0)
                {
                    t = 0;
                }

                _characterPos[i] = t;
            }
        }

        private void ReadElements(Type elementType, int structureLength, InternalFileReader reader, int n)
        {
            if (n < 0)
            {
                return;
            }

            _elements = new PlexElement[n];
            if (elementType != null && structureLength > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    // The element type needs a constructor that takes an InternalFileReader. Each
                    // instance consumes its own bytes from the shared reader, so the elements must
                    // be built strictly in order.
                    PlexElement t = (PlexElement)(elementType.GetConstructor(new Type[] { typeof(InternalFileReader) }).Invoke(new object[] { reader }));
                    _elements[i] = t;
                }
            }

        }

        public System.Collections.Generic.List<int> FindAllIndexesFor(int cp)
        {
            if (_characterPos == null)
            {
                return null;
            }

            return Enumerable.Range(0, _characterPos.Length).Where(i => _characterPos[i] == cp).ToList();
        }

        public bool ContainsCharacterPosition(int cp)
        {
            if (_characterPos == null)
            {
                return false;
            }
            return _characterPos.Contains(cp);
        }

        public int CharacterPositionAt(int index)
        {
            if (_characterPos == null || index < 0 || index >= _characterPos.Length)
            {
                return 0;
            }
            return _characterPos[index];
        }

        public PlexElement ElementAt(int index)
        {
            if (_elements == null || index < 0 || index >= _elements.Length)
            {
                return null;
            }
            return _elements[index];
        }

        public PlexElement GetByteStructure(int cp)
        {
            if (_elements == null || _characterPos == null)
            {
                return null;
            }

            // The first position equal to cp wins. The final position has no element, so its index
            // falls outside _elements and yields null.
            int i = System.Array.FindIndex(_characterPos, chPos => { return cp == chPos; });
            if (i < 0 || i >= _elements.Length)
            {
                return null;
            }

            return _elements[i];
        }

        public int GetElementCount()
        {
            return _elements == null ? 0 : _elements.Length;
        }
    }
}
