using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using System.Text.RegularExpressions;

namespace RallaRen
{
    /// <summary>
    /// Resolves a presentation click hyperlink into the inherited href and key, and registers the
    /// key with the resource handler. A ppaction action routes to custom-show, slide-jump or
    /// external-file handling. A plain relationship id goes to external handling. Internal targets
    /// become "gotopage=N;bookmark=" with the suffix "|internal". External targets use the
    /// relationship Uri with the suffix "|external". Slide numbers are read from slide part names.
    /// IsExternalDestination records which kind was last set.
    /// </summary>
    public class PptxHyperlinkHandler : HyperlinkHandler
    {
        private Slide _currentSlide;
        private Presentation _presentation;

        public PptxHyperlinkHandler(Presentation presentation, Slide slide)
        {
            _presentation = presentation;
            _currentSlide = slide;
        }

        /// <summary>
        /// All three of the slide, the presentation and the hyperlink are needed; otherwise only
        /// the key refresh below runs.
        /// </summary>
        public override void Process(HyperlinkOnClick hyperlink,IDocumentResourceHandler resourceHandler)
        {
            if (_currentSlide != null && _presentation != null && hyperlink != null)
            {
                if (!string.IsNullOrEmpty(hyperlink.Action))
                {
                    ProcessUsingActionAttribute(hyperlink, resourceHandler);
                }
                else
                {
                    ExtractExternalHyperlinkInfo(hyperlink, resourceHandler);
                }
            }
            // Runs even when the guard fails, rebuilding the key from whatever href is already
            // held.
            UpdateHyprelinkKey();
        }

        private void UpdateHyprelinkKey()
        {
            if (!string.IsNullOrEmpty(_href))
            {
                if (IsExternalDestination)
                {
                    _hyperlinkKey = _href + "|external";
                }
                else
                {
                    _hyperlinkKey = _href + "|internal";
                }
            }
        }

        private void ProcessUsingActionAttribute(HyperlinkOnClick hyperlink, IDocumentResourceHandler resourceHandler)
        {
            var actionPath = hyperlink.Action.Value.Replace("ppaction://", "").Trim();
            string[] actionParts = actionPath.Split('?');
            if (actionParts.Length == 0)
            {
                return;
            }
            switch (actionParts[0])
            {
                case "customshow":
                    // A custom-show action without exactly one "?" part is ignored.
                    if (actionParts.Length == 2)
                    {
                        HandleCustomShowAction(actionParts, resourceHandler);
                    }
                    break;
                case "hlinkfile":
                case "hlinkpres":
                    ExtractExternalHyperlinkInfo(hyperlink, resourceHandler);
                    break;
                case "hlinkshowjump":
                    {
                        JumpToSlide(actionParts, resourceHandler);
                        break;
                    }
                // The target slide is named by the hyperlink's relationship id, not by the action
                // text.
                case "hlinksldjump":
                    {
                        var slideRid = hyperlink.Id;
                        JumpToSlide(slideRid, resourceHandler);
                        break;
                    }
            }
        }

        private void ExtractExternalHyperlinkInfo(HyperlinkOnClick hyperlink, IDocumentResourceHandler resourceHandler)
        {
            string rId = hyperlink.Id;
            if (string.IsNullOrEmpty(rId))
            {
                return;
            }

            // Only external relationships are used; an internal or missing one leaves the href and
            // key unchanged.
            var hyperlinkRelationship = _currentSlide.SlidePart.HyperlinkRelationships.FirstOrDefault(relationship => relationship.Id == rId);
            if (hyperlinkRelationship != null && hyperlinkRelationship.IsExternal)
            {
                IsExternalDestination = true;
                // An absolute Uri is written in its normalised AbsoluteUri form; a relative one is
                // kept as written.
                if (hyperlinkRelationship.Uri.IsAbsoluteUri)
                {
                    _href = hyperlinkRelationship.Uri.AbsoluteUri;
                }
                else
                {
                    _href = hyperlinkRelationship.Uri.OriginalString;
                }
                if (!string.IsNullOrEmpty(_href))
                {
		    _hyperlinkKey = _href + "|external";
			    resourceHandler.AddHyperlink(_hyperlinkKey);
                }
            }
        }

        /// <summary>
        /// The show id is read after the first "=" in the query part, up to any "&amp;". When there is
        /// no "=", IndexOf returns -1 and the part is read from its start.
        /// </summary>
        private void HandleCustomShowAction(string[] actionParts, IDocumentResourceHandler resourceHandler)
        {
            var indexOf = actionParts[1].IndexOf('=') ;
            var showId = actionParts[1].Substring(indexOf + 1).Split('&')[0];
            var customShowList = _presentation.CustomShowList;
            if (customShowList != null)
            {
                // Takes the first custom show whose "id" attribute equals the extracted show id.
                var customShow = (CustomShow)customShowList.FirstOrDefault(show=> IsShowWithTheId(showId, show));
                if (customShow == null)
                {
                    return;
                }
                var customShowSlideList = customShow.SlideList;
                // The jump goes to the first entry of the show's slide list; an empty list or a
                // non-entry first child does nothing.
                var firstSlideInShow = customShowSlideList.FirstChild as SlideListEntry;
                if (firstSlideInShow != null)
                {
                    SetReferenceToFirstSlideInShow(firstSlideInShow, resourceHandler);
                }
            }
        }

        private void JumpToSlide(string[] actionParts, IDocumentResourceHandler resourceHandler)
        {
            if (actionParts.Length == 2)
            {
                // With no current slide number, no relative jump can be resolved, so nothing is
                // set.
                int? slideNumber = GetSlideNumber(_currentSlide.SlidePart);
                if (!slideNumber.HasValue)
                {
                    return;
                }

                var jumpedToArray = actionParts[1].Split('=');
                int slideCount = 0;
                if (_presentation != null)
                {
                    slideCount = _presentation.SlideIdList.ChildElements.Count;
                }
                if (slideCount <= 0)
                {
                    return;
                }

                if (jumpedToArray.Length == 2)
                {
                    int? pageNo = slideNumber;
                    // Example: on part "slide3", "nextslide" gives 4 and "lastslide" gives the
                    // count of SlideIdList children. Neither result is bounded, so "previousslide"
                    // on slide 1 gives 0. An unknown value gives null, and SetLocalHref then
                    // leaves the href as it was.
                    switch (jumpedToArray[1])
                    {
                        case "firstslide":
                            pageNo = 1;
                            break;
                        case "lastslide":
                            pageNo = slideCount;
                            break;
                        case "nextslide":
                            pageNo = (slideNumber.HasValue) ? (int?)(slideNumber.Value + 1) : null;
                            break;
                        case "previousslide":
                            pageNo = (slideNumber.HasValue) ? (int?)(slideNumber.Value - 1) : null;
                            break;
                        default:
                            pageNo = null;
                            break;
                    }
                    SetLocalHref(pageNo, resourceHandler);
                }
            }
        }

        private void JumpToSlide(string rId, IDocumentResourceHandler resourceHandler)
        {
            if (string.IsNullOrEmpty(rId))
            {
                return;
            }
            // The relationship id is resolved among the current slide part's related parts; a
            // non-slide target is ignored.
            var rIdPartPair = _currentSlide.SlidePart.Parts.FirstOrDefault(idPartPair =>idPartPair.RelationshipId == rId);
            if (rIdPartPair != null)
            {
                var slidePart = rIdPartPair.OpenXmlPart as SlidePart;
                if (slidePart != null)
                {
                    var slideOrder = GetSlideNumber(slidePart);
                    SetLocalHref(slideOrder, resourceHandler);
                }
            }
        }

        private void SetReferenceToFirstSlideInShow(SlideListEntry firstSlideInShow, IDocumentResourceHandler resourceHandler)
        {
            var slideRid = firstSlideInShow.Id;
            var slidePart = GetSlidePartFromPresentation(slideRid);
            if (slidePart != null)
            {
                SetReferenceToSlide(slidePart.Slide, resourceHandler);
            }
        }

        private void SetReferenceToSlide(Slide slide, IDocumentResourceHandler resourceHandler)
        {
            var slideNumber = GetSlideNumber(slide.SlidePart);
            SetLocalHref(slideNumber, resourceHandler);
        }

        /// <summary>
        /// The number is parsed from the part Uri, not from the slide's position in SlideIdList. In
        /// "/ppt/slides/slide3.xml", "slides" does not match because no digit follows, and "slide3"
        /// yields 3.
        /// </summary>
        private int? GetSlideNumber(SlidePart slidePart)
        {
            if (slidePart == null)
            {
                return null;
            }
            var uriOriginalString = slidePart.Uri.OriginalString;
            int pageNo;
            const string pattern = @"slide[0-9]+";
            var match = Regex.Match(uriOriginalString, pattern, RegexOptions.Singleline);
            if (match.Success &&
                int.TryParse(match.Value.Replace("slide", ""), out pageNo))
            {

                return pageNo;
            }
            return null;
        }

        /// <summary>
        /// A null slide number keeps any earlier href. The destination is marked internal in every
        /// case.
        /// </summary>
        private void SetLocalHref(int? slideNo, IDocumentResourceHandler resourceHandler)
        {
            if (slideNo.HasValue)
            {
                // The bookmark is always empty, so slide 4 gives "gotopage=4;bookmark=".
                _href = string.Format("gotopage={0};bookmark={1}", slideNo, String.Empty);
            }
            if (!string.IsNullOrEmpty(_href))
            {
                _hyperlinkKey = _href + "|internal";
                resourceHandler.AddHyperlink(_hyperlinkKey);
            }
            IsExternalDestination = false;
        }

        private SlidePart GetSlidePartFromPresentation(string slideRid)
        {
            // SlideListEntry ids are relationship ids of the presentation part, not of the slide
            // part.
            return (SlidePart)_presentation.PresentationPart.Parts.FirstOrDefault(part => part.RelationshipId == slideRid).OpenXmlPart;
        }

        private bool IsShowWithTheId(string showId, OpenXmlElement show)
        {
            // Matches the attribute by local name alone, whatever its namespace.
            var showIdAttribute = show.GetAttributes().FirstOrDefault(attribute => attribute.LocalName == "id");
            if (showIdAttribute != default(OpenXmlAttribute) && showIdAttribute.Value == showId)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Set to true by external extraction and to false by SetLocalHref; UpdateHyprelinkKey
        /// picks the key suffix from it.
        /// </summary>
        public bool IsExternalDestination { get; set; }
    }
}
