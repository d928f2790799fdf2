/*
 * Picks which header/footer data applies to a page from its page number, using a title-page rule
 * and an even/odd rule that callers switch on through two flags. GetForPage checks the title-page
 * rule first. When both flags are on, the section's first page gets First even if its number is
 * even. Otherwise even pages get Even and every other page gets Default.
 */
using System;

namespace RallaRen.LayoutEngine.Algorithms
{
    class HeaderFooterAlgorithm
    {
        public HeaderFooterAlgorithm()
        {
            // Starts at 1, so with the title-page rule on, page 1 takes First unless a caller
            // moves the section start.
            this.SectionStartPageNumber = 1;
        }

        public int SectionStartPageNumber
        {
            get;
            set;
        }

        public HeaderFooterData First
        {
            get;
            set;
        }

        public HeaderFooterData Default
        {
            get;
            set;
        }

        public HeaderFooterData Even
        {
            get;
            set;
        }

        /// <summary>
        /// Example: with both flags on and SectionStartPageNumber 3, page 3 returns First, page 4
        /// returns Even and page 5 returns Default. A slot that was never assigned comes back as
        /// null.
        /// </summary>
        public HeaderFooterData GetForPage(int pageNumber)
        {
            if (this.EnableTitlePageBehavior &&
                pageNumber == this.SectionStartPageNumber)
            {
                return this.First;
            }

            // Parity is taken from the absolute page number, not from the page's position within
            // the section.
            if (this.EnableEvenOddPagesBehavior &&
                pageNumber % 2 == 0)
            {
                return this.Even;
            }

            return this.Default;
        }

        public bool EnableTitlePageBehavior
        {
            get;
            set;
        }

        public bool EnableEvenOddPagesBehavior
        {
            get;
            set;
        }
    }

    enum HeaderFooterType
    {
        First,
        Default,
        Even
    }

    class HeaderFooterData
    {
        public HeaderFooterData()
        {

        }

        public HeaderFooterType Type
        {
            get;
            set;
        }

        public string ProcessedContent
        {
            get;
            set;
        }

        public float ProcessedContentHeight
        {
            get;
            set;
        }

        public float Margin
        {
            get;
            set;
        }
    }
}
