/*
 * Represents a bookmark that carries nothing beyond the inherited attribute dictionary.
 */
namespace RallaRen.Objects
{
    class BookmarkObj : BaseObj
    {
        public BookmarkObj()
            : base()
        { }
    }
}
