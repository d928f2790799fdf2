/*
 * Converts bookmark data between JSON text and Section objects with Newtonsoft.Json, through
 * extension methods on string and Section. A null input gives null in both directions. A Section
 * is a name with a list of entries, each holding a name, a description and a page number.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RallaRen.DocumentConversion.Bookmarks
{
    public static class BookmarksHelper
    {
        public const string BookmarksTables = "BookmarksTables";
        public const string BookmarksFigures = "BookmarksFigures";
        public const string BookmarksToc = "BookmarksTOC";

        public static Section DeserializeBookmarks(this String section)
        {
            return section == null ? null : JsonConvert.DeserializeObject<Section>(section);
        }

        public static string SerializeBookmarks(this Section section)
        {
            return section == null ? null : JsonConvert.SerializeObject(section);
        }
    }

    public class Section
    {
        public List<Entry> Entries { get; set; }
        public String Name { get; set; }
    }

    public class Entry
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public int Page { get; set; }
    }
}
