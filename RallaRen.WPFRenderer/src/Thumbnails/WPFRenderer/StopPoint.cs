/*
 * Orders index positions, each flagged as a start or an end, by index first.
 */
using System;

namespace RallaRen.Thumbnails.WPFRenderer
{
    public class StopPoint : IComparable
    {
        public int Index;
        public bool IsStart;

        public StopPoint(int index, bool isStart)
        {
            Index = index;
            IsStart = isStart;
        }

        public int CompareTo(object obj)
        {
            var that = (StopPoint)obj;
            var cmp = Index.CompareTo(that.Index);
            if (cmp != 0) return cmp;
            // At equal index false precedes true, so an end sorts before a start.
            return IsStart.CompareTo(that.IsStart);
        }
    }
}
