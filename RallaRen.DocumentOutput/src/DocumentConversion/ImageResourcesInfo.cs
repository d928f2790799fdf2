/*
 * Records, for each numeric resource id, every size and clip an image was seen with, plus a list
 * of duplicates that map an original id to a new id for a reason string. DocumentBuilder adds
 * entries while reading pages. It uses ContainResource, GetClip and GetDuplicatedResource to
 * decide whether a cropped image needs its own id, and its numbering depends on
 * DuplicatedResourcesCount. GetOptimumSize, ParseClip and RescaleClip derive sizes and crops from
 * the recorded data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace RallaRen.DocumentConversion
{
    public struct ImageInfo
    {
        public double Width;
        public double Height;
        public Rectangle Clip;

        public ImageInfo(double _width, double _height, Rectangle _clip) {
            Width = _width;
            Height = _height;
            Clip = _clip;
        }
    }

    public class ImageResourcesInfo
    {
        public ImageResourcesInfo()
        {
        }

        /// <summary>
        /// Each id keeps every ImageInfo recorded for it, in insertion order.
        /// </summary>
        private Dictionary<string, List<ImageInfo>> m_images = new Dictionary<string, List<ImageInfo>>();
        private List<DuplicatedResourceInfo> m_duplicatedResources = new List<DuplicatedResourceInfo>();

        /// <summary>
        /// A null or empty id is ignored. A repeated id appends another ImageInfo instead of
        /// replacing the earlier one.
        /// </summary>
        public void Add(string id, double width, double height, Rectangle clip)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            if (!m_images.ContainsKey(id))
            {
                m_images.Add(id, new List<ImageInfo>());
            }

            m_images[id].Add(new ImageInfo(width, height, clip));
        }

        public int ImagesCount
        {
            get { return m_images.Count; }
        }

        public void DuplicateResource(string basicID, string duplicatedID, string duplicationReason)
        {
            DuplicatedResourceInfo duplicationInfo = new DuplicatedResourceInfo 
            {   OriginalNumericId = basicID, 
                DuplicatedNumericId = duplicatedID, 
                DuplicationReason = duplicationReason };

            m_duplicatedResources.Add(duplicationInfo);
        }

        public int DuplicatedResourcesCount
        {
            get { return m_duplicatedResources.Count; }
        }

		struct DuplicatedResourceInfo
		{
			public string OriginalNumericId;
			public string DuplicatedNumericId;
			public string DuplicationReason;
		}

		/// <summary>
		/// Linear search in which the original id and the reason must both match, ignoring case,
		/// and the first match wins. An empty result means no duplicate exists yet.
		/// </summary>
		public string GetDuplicatedResource(string originalNumericId, string duplicationReason)
        {
            foreach (DuplicatedResourceInfo duplicationInfo in m_duplicatedResources)
            {
                if (duplicationInfo.OriginalNumericId.Equals(originalNumericId, StringComparison.InvariantCultureIgnoreCase) && duplicationInfo.DuplicationReason.Equals(duplicationReason, StringComparison.InvariantCultureIgnoreCase))
                {
                    return duplicationInfo.DuplicatedNumericId;
                }
            }
            return string.Empty;
        }

		public List<string> GetDuplicatedResources(string originalNumericId)
        {
			var result = new List<string>();

            foreach (DuplicatedResourceInfo duplicationInfo in m_duplicatedResources)
            {
                if (duplicationInfo.OriginalNumericId.Equals(originalNumericId, StringComparison.InvariantCultureIgnoreCase))
                {
					result.Add(duplicationInfo.DuplicatedNumericId);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps the largest recorded size with both sides nonzero, where a candidate replaces the
        /// current result only if it is at least as wide and as tall. Example: records 100x50 and
        /// 80x60 give 100x50, since 80x60 is narrower. A requested 90x40 then comes back unchanged,
        /// because 100x50 exceeds it on both sides.
        /// </summary>
        public Size GetOptimumSize(string id, Size size)
        {
            if (!m_images.ContainsKey(id))
            {
                return size;
            }

            Size result = new Size(0, 0);
            foreach (ImageInfo info in m_images[id])
            {
                if (info.Height != 0 && info.Width != 0 && info.Height >= result.Height && info.Width >= result.Width)
                {
                    result = new Size((int)info.Width, (int)info.Height);
                }
            }

            //in case the found size is 0 ( hasn't been set anywhere in the doc BUT the image has size -> resize ) OR is more than the initial size
            //   -> set the initial size
            if (result.Height == 0 || result.Width == 0 || (result.Width > size.Width && result.Height > size.Height))
            {
                return size;
            }

            return result;
        }

        /// <summary>
        /// Returns the first non-empty clip recorded for the id, or Rectangle.Empty if the id is
        /// unknown or has no clip.
        /// </summary>
        public System.Drawing.Rectangle GetClip(string id)
        {
            if (!m_images.ContainsKey(id))
            {
                return System.Drawing.Rectangle.Empty;
            }

            foreach (ImageInfo info in m_images[id])
            {
                if (info.Clip != Rectangle.Empty)
                {
                    return info.Clip;
                }
            }
            return System.Drawing.Rectangle.Empty;
        }

        public bool ContainResource(string id)
        {
            return m_images.ContainsKey(id);
        }

        public List<ImageInfo> GetImageInfo(string id)
        {
            if (m_images.ContainsKey(id))
            {
                return m_images[id];
            }
            return new List<ImageInfo>();
        }

        /// <summary>
        /// Needs exactly four numbers separated by commas or spaces, read as left, top, width and
        /// height in invariant culture and truncated. Any other count gives Rectangle.Empty.
        /// Example: "10.7, 20 30,40" gives (10, 20, 30, 40), and an unparsable part becomes 0.
        /// </summary>
        public static Rectangle ParseClip(string clip)
        {
            if (string.IsNullOrEmpty(clip))
            {
                return Rectangle.Empty;
            }

            string[] clipVal = clip.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (clipVal.Length != 4)
            {
                return Rectangle.Empty;
            }

            float left = 0;
            float.TryParse(clipVal[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out left);
            float top = 0;
            float.TryParse(clipVal[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out top);
            float width = 0;
            float.TryParse(clipVal[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out width);
            float height = 0;
            float.TryParse(clipVal[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out height);


            return new Rectangle((int)left, (int)top, (int)width, (int)height);
        }


        /// <summary>
        /// A clip covering the whole original image yields an empty rectangle. Each axis is scaled
        /// only if the image shrank along it. Example: original 200x100, new 100x100, clip
        /// (40,10,80,50) becomes (20,10,40,50).
        /// </summary>
        public static Rectangle RescaleClip(Size originalSize, Size newSize, Rectangle clip)
        {
            var result = clip;
            
            if(clip.X == 0 && clip.Y == 0 && clip.Width == originalSize.Width && clip.Height == originalSize.Height)
            {
                return new Rectangle();
            }

            if (originalSize.Width > newSize.Width)
            {
                result.X = (int)(((double)newSize.Width / (double)originalSize.Width) * clip.X);
                result.Width = (int)(((double)newSize.Width / (double)originalSize.Width) * clip.Width); 
            }

            if (originalSize.Height > newSize.Height)
            {
                result.Y = (int)(((double)newSize.Height / (double)originalSize.Height) * clip.Y);
                result.Height = (int)(((double)newSize.Height / (double)originalSize.Height) * clip.Height); 
            }

            return result;
        }
    }
}
