using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

namespace RallaRen.LayoutEngine
{
	/// <summary>
	/// Represents a layout page being filled by a <see cref="LayoutEngine"/>.
	/// </summary>
	internal class FixedDocumentPageBuilder
	{
		/// <summary>
		/// The page definition.
		/// </summary>
		private readonly PageDefinition _pageDefinition;

		/// <summary>
		/// The drawable size of the page.
		/// </summary>
		private readonly SizeF _pageContentSize;

		/// <summary>
		/// Processing options
		/// </summary>
		private readonly FlowDocumentProcessingOptions _processingOptions;

		/// <summary>
		/// Flag that enables or disables wordbreaks within words
		/// </summary>
		private readonly bool _suppressBreaksWithinWords;

		/// <summary>
		/// Contains all current page related information. 
		/// Keeping it in one object allows the whole page state 
		/// to be swapped at once.
		/// </summary>
		private class State
		{
			/// <summary>
			/// Denied regions from floating drawings; every line's slots are derived from it, so it
			/// must match the lines already placed.
			/// </summary>
			public SlotEvaluator Restrictions;
			public LayoutLine CurrentLine;

			/// <summary>
			/// Index into CurrentLine.Slots where the next inline element goes; reset to 0 for
			/// every new line.
			/// </summary>
			public int CurrentSlotIndex;
			/// <summary>
			/// Once set, every further element goes to RemainingElements instead of onto the page.
			/// </summary>
			public bool IsPageCompleted;
			public List<LayoutLine> CompletedLines = new List<LayoutLine>();
			/// <summary>
			/// Elements carried to the next page, in document order; items of a discarded current
			/// line are inserted at the front.
			/// </summary>
			public List<InlineLayoutPart> RemainingElements = new List<InlineLayoutPart>();
		}

		/// <summary>
		/// Current state of the builder. <seealso cref="State"/>
		/// </summary>
		private State _state = new State();

		/// <summary>
		/// Constructs a <see cref="FixedDocumentPageBuilder"/> for the specified page definition.
		/// </summary>
		/// <param name="pageDefinition">The page definition this page should apply to.</param>
		/// <param name="pageContentSize">The drawable size of the page</param>
		public FixedDocumentPageBuilder(PageDefinition pageDefinition, SizeF pageContentSize, FlowDocumentProcessingOptions processingOptions, bool suppressBreaksWithinWords)
			: this(pageDefinition, pageContentSize, new SlotEvaluator(pageContentSize), new List<LayoutLine>(), processingOptions, suppressBreaksWithinWords)
		{
		}

		/// <summary>
		/// Constructs a <see cref="FixedDocumentPageBuilder"/> with the specified page definition, width and initial restrictions.
		/// </summary>
		/// <param name="pageDefinition">The page definition this page should apply to.</param>
		/// <param name="pageContentSize">The drawable size of page.</param>
		/// <param name="restrictions">The initially applied restrictions.</param>
		/// <param name="processingOptions">Block processing options.</param>
		private FixedDocumentPageBuilder(PageDefinition pageDefinition, SizeF pageContentSize, SlotEvaluator restrictions, List<LayoutLine> completedLines, FlowDocumentProcessingOptions processingOptions, bool suppressBreaksWithinWords)
		{
			_pageDefinition = pageDefinition;
			_pageContentSize = pageContentSize;

			_state.Restrictions = restrictions;
			_state.CompletedLines = completedLines;
			// The first line starts at Y 0 with zero height, so its slots are only those free of
			// denied regions along the top edge.
			_state.CurrentLine = new LayoutLine(0, restrictions.GetSlots(new RectangleF(0, 0, _pageContentSize.Width, 0)));

			_processingOptions = processingOptions;
			_suppressBreaksWithinWords = suppressBreaksWithinWords;
		}

		public SizeF PageContentSize => _pageContentSize;

		/// <summary>
		/// Gets all the lines that have been completed on this page.
		/// </summary>
		public List<LayoutLine> CompletedLines => _state.CompletedLines;

		/// <summary>
		/// Gets a flag that indicates that this page is completed and  
		/// <see cref="AddElement"/> cannot be called anymore
		/// </summary>
		public bool IsPageCompleted => _state.IsPageCompleted;

		/// <summary>
		/// Gets the remaining element after the page is completed by a call 
		/// to <see cref="FixedDocumentPageBuilder.CompletePage"/>.
		/// </summary>
		public List<InlineLayoutPart> RemainingElements => _state.RemainingElements;

		/// <summary>
		/// Adds an element to the page.
		/// </summary>
		/// <param name="element">The element to add.</param>
		public void AddElement(InlineLayoutPart element)
		{
			// A completed page accepts nothing more, so the element is queued for the next page in
			// arrival order.
			if(IsPageCompleted)
			{
				RemainingElements.Add(element);
				return;
			}

			if(element.IsOverlayedContent)
			{
				// note: 
				// RemainingElements is not affected by overlayed elements as they position themselves "over" the text.
				// They do need to be taken into account with text restrictions that are calculated otherwise the text would be rendered in their position.
				_state.CurrentLine.Slots[_state.CurrentSlotIndex].AddElement(element);
				return;
			}

			if(element.IsFloatingContent)
			{
				AddFloatingElement(element);
				return;
			}

			if(element is TableRowLayoutPart)
			{
				TableRowLayoutPart tableRowElement = (TableRowLayoutPart)element;
				if(!_state.CurrentLine.IsEmpty)
				{
					OnLineCompleted();
				}
				// Only at the very top of a page, and not when a row-spanned cell crosses the page
				// boundary, is the header repeated.
				if(_state.CompletedLines.Count == 0 && !tableRowElement.HasSpannedells)
				{
					// Need to add the header to the top of the page.
					// Note the following restriction which is not checked here:
					// if the table has a spanned cell (i.e. rowspan > 1), the header should not be visible and no repitition 
					// should be applied on the target page.
					// In this code branch we are checking for a potential spannedCell that crosses top a page boundary
					// (i.e. belongs to one of the previous pages). This case is already covered with tableRowElement.HasSpannedells check.
					// However the case where the table starts on a page where neither header nor the spannedCell is shown, 
					// is not covered. I.e. if we have a table like:
					/* 
						| Name   | Value |
						--------------|
						| Property 1 | SomeValue |
						| Property 2 | SomeValue |
						| Property 3 | SomeValue | <--- rowspan=2; page break after this cell
						| Property 3 | SomeValue | <--- overlap; last row before page break
						| Property 4 | SomeValue | <--- first row on second page
					*/
					// we would add the header on the top of the second page. But for correctness the header should have been dropped in this case. Luckily, such 
					// case is very rare, so it's ok to have it too.
					TableRow row = (TableRow)element.GeneratingObject;
					Table table = row.GetParentTable();
					// A header row itself is never repeated before itself, and tables without a
					// header get nothing.
					if(!row.IsHeader && table.Header != null)
					{
						InlineMetrics metrics = new InlineMetrics(table.HeaderHeight, 0);
						TableRowLayoutPart headerElement = new TableRowLayoutPart(row, table.Header, false,
							metrics, new SizeF(table.ComputeTotalWidth(), table.HeaderHeight),
							element.Container);
						headerElement.GeneratingObject = table.HeaderRow;

						// Goes through AddElement so that the header row is placed and its line
						// completed before the body row.
						AddElement(headerElement);
					}
				}
				AddInlineElement(element);
				// A row that overflowed has completed the page; completing the line again would
				// start a line on a finished page.
				if(!IsPageCompleted)
				{
					OnLineCompleted();
				}
			}
			else if(element is TabLayoutPart)
			{
				// in case of a TabLayoutPart, we have to calulate new tab width for this case
				TabLayoutPart tabPart = (TabLayoutPart)element;
				// The tab width depends on where the slot content currently ends, so it is
				// computed just before the tab is placed.
				RecalculateTabWidth(tabPart, _state.CurrentLine.Slots[_state.CurrentSlotIndex].ContentEndX);
				AddInlineElement(tabPart);
			}
			else
			{
				AddInlineElement(element);
			}
		}

		/// <summary>
		/// Returns an enumerator iterating over all content elements added to the page. 
		/// </summary>
		/// <returns>Element enumerator.</returns>
		private IEnumerable<InlineLayoutPart> EnumerateAllContent()
		{
			foreach(var completedLine in _state.CompletedLines)
			{
				foreach(var slot in completedLine.Slots)
				{
					foreach(var element in slot.Elements)
					{
						yield return element;
					}
				}
			}

			foreach(var crtSlot in _state.CurrentLine.Slots)
			{
				foreach(var element in crtSlot.Elements)
				{
					yield return element;
				}
			}

			foreach(var remainingElement in _state.RemainingElements)
			{
				yield return remainingElement;
			}
		}

		/// <summary>
		/// Return processed page content elements (excluding the current line).
		/// </summary>
		/// <returns>Element enumerator.</returns>
		private IEnumerable<InlineLayoutPart> EnumerateProcessedLinesContent()
		{
			foreach(var completedLine in _state.CompletedLines)
			{
				foreach(var slot in completedLine.Slots)
				{
					foreach(var element in slot.Elements)
					{
						yield return element;
					}
				}
			}
		}

		/// <summary>
		/// Returns an enumerator iterating over elements added to the current line of the page. 
		/// </summary>
		/// <returns>Element enumerator.</returns>
		private IEnumerable<InlineLayoutPart> EnumerateCurrentLineContent()
		{
			foreach(var crtSlot in _state.CurrentLine.Slots)
			{
				foreach(var element in crtSlot.Elements)
				{
					yield return element;
				}
			}
		}

		/// <summary>
		/// Tries to reflow the whole page around the new drawing; if anything then overflows, the
		/// page is closed as it stands and the drawing waits in RemainingElements.
		/// </summary>
		private void AddFloatingElement(InlineLayoutPart element)
		{
			// Add the floating element to RemainingElements
			RemainingElements.Add(element);

			// Create new slot evaluator by copying the existing one.
			SlotEvaluator evaluator = new SlotEvaluator(_state.Restrictions);

			// Add new denied region based on the floating element.
			AddDeniedRegion(evaluator, GetDeniedRegionForFloatingElement(element), element);

			// Create new builder - the idea: copy the entire page, and run ReflowContent on it. Result (a new page) is stored in 
			// newBuilder.
			FixedDocumentPageBuilder newBuilder = new FixedDocumentPageBuilder(_pageDefinition, _pageContentSize, evaluator, new List<LayoutLine>(), _processingOptions, _suppressBreaksWithinWords);

			// Add remaining elements to the existing page
			newBuilder.ReflowContent(EnumerateAllContent());

			// No remaining elements means no overlapping problem, so the reflowed page is taken over.
			if(newBuilder.RemainingElements.Count == 0)
			{
				// Not using set {} accessor to avoid copying the structure over and over again.
				_state = newBuilder._state;
				// The reflowed state replaces this one wholesale, including the floating element
				// that was put into RemainingElements and then reflowed.
				return;
			}

			// If any element could not be added, floating element causes an overlapping problem, 
			// so we're forced to have a splitted page to accommodate the floating element.
			CompletePage();
		}


		/// <summary>
		/// Interpret any pending text when the current page is completed.
		/// </summary>
		public void CompletePage()
		{
			CompletePage(false);
		}

		/// <summary>
		/// Gets rendered page height in points. 
		/// </summary>
		public float RenderedContentHeight
		{
			get
			{
				// CurrentLine is set in the constructor and on every line completion, so the
				// completed-lines fallback only matters if it is null.
				var lastLine = _state.CurrentLine != null ? _state.CurrentLine : _state.CompletedLines.LastOrDefault();

				return lastLine != null ? (lastLine.Y + lastLine.Height) : 0;
			}
		}

		/// <summary>
		/// Interprets any pending text and computes the remainder when the page is completed.
		/// </summary>
		private void CompletePage(bool discardCurrentLine = false)
		{
			if(IsPageCompleted)
			{
				return;
			}

			// When discarding, the current line's elements go before anything already queued, so
			// document order is kept on the next page.
			if(discardCurrentLine)
			{
				_state.RemainingElements.InsertRange(0, EnumerateCurrentLineContent());
			}
			else if(!_state.CurrentLine.IsEmpty)
			{
				OnLineCompleted();
			}

			// Currently a no-op; kept in place so merging runs after all remaining elements are
			// known.
			MergeWordParts(_state.RemainingElements);

			// remove a hanging table header from the last line
			InlineLayoutPart lastProcessedElement = EnumerateProcessedLinesContent().LastOrDefault();
			// A header row left as the last line would sit alone at the bottom of the page; it is
			// dropped, and the body row that follows goes to the next page where the header is
			// added again.
			if(lastProcessedElement != null
				&& lastProcessedElement is TableRowLayoutPart
				&& ((TableRow)((TableRowLayoutPart)lastProcessedElement).GeneratingObject).IsHeader)
			{
				Logger.Debug("[CompletePage] Hanging table header is removed from a page.");
				_state.CompletedLines.RemoveAt(_state.CompletedLines.Count - 1);
			}

			// Resets the current line's metrics so a completed page reports no pending line
			// height.
			_state.CurrentLine.Metrics = new InlineMetrics();
			_state.IsPageCompleted = true;
		}

		/// <summary>
		/// Forces submortem mode logging inside page builder.
		/// </summary>
		private readonly NestedCallsGuard _nestedCallsGuard = new NestedCallsGuard(200, 50);

		/// <summary>
		/// Force submortem mode on page builder to make it spew out way more debugging information.
		/// </summary>
		/// <remarks>
		/// Use with care, this method may generate tons of logs.
		/// </remarks>
		public void ForceSubmortemMode()
		{
			_nestedCallsGuard.ForceSubmortemLogging();
		}

		/// <summary>
		/// Adds an inline element to the page.
		/// </summary>
		/// <param name="element">The element to add.</param>
		private void AddInlineElement(InlineLayoutPart element)
		{
			// Every path below must reach DecreaseNestedCallsCount, so early returns skip it; the
			// guard counts recursion depth via the retry paths.
			_nestedCallsGuard.IncreaseNestedCallsCount();
			_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] called for element {0} of size {1}", element.GetType().Name, element.Size);
			_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] Current line Y = {0}, Height={1}, slots count = {2}, IsPageCompleted = {3}; page content size={4}",
				_state.CurrentLine.Y, _state.CurrentLine.Height, _state.CurrentLine.Slots.Length, IsPageCompleted, this._pageContentSize
			);
			_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] Restrictions: {0}", this._state.Restrictions.ToString());

			// If this is the first content element in the paragraph, process paragraph spacing.
			if(_state.CurrentSlotIndex == 0 && !_state.CurrentLine.AreMarginsSet && element.IsFirstContainerElement)
			{
				// Find the paragraph containing this element. Note that we can't rely on element container here, 
				// as the paragraph may be inside a table cell (and hence the container of the element is the table cell container).
				Paragraph paragraph = FindParagraph(element);
				if(paragraph != null)
				{
					float spacingBefore = (float)paragraph.GetTopSpacing();
					if(spacingBefore > 0)
					{
						// Find a new line that fits the spacing.
						LayoutLine line = _state.Restrictions.GetNextLine(_state.CurrentLine.Y + spacingBefore, new SizeF(0, _state.CurrentLine.Height));
						// A null line means the spacing pushes past the page bottom, so the whole
						// current line and this element move on.
						if(line == null)
						{
							// If a next line doesn't fit into the page, drop this push the current element into remaining elements.
							CompletePage(true);
							RemainingElements.Add(element);
							return;
						}

						// Setup new line and set it for current line.
						line.SetMargins(spacingBefore, 0);
						_state.CurrentLine = line;
					}
				}
			}

			// Process generic paragraph spacing.
			if(_state.CurrentSlotIndex == 0
				&& _state.CurrentLine.Slots[0].AvailableWidth == _state.CurrentLine.Slots[0].Width)
			{
				Paragraph paragraph = FindParagraph(element);
				if(paragraph != null)
				{
					// consume left and right spacing for the first slot of the current line
					_state.CurrentLine.Slots.First().ConsumeWidth((float)paragraph.GetLeftSpacing());
					_state.CurrentLine.Slots.Last().ConsumeWidth((float)paragraph.GetRightSpacing());
					// Note that now we must NOT also add these widths to AvailableMargins, 
					// because otherwise subsequent lines will have incorrect width, see
					// HorizontalScreenMetrics.GetConstraints for the details

					// Add to left margin the first-line indent, if element is a first line of the container
					if(element.IsFirstContainerElement)
					{
						_state.CurrentLine.Slots.First().AddLeftMargin((float)paragraph.GetFirstLineIndent());
					}
				}
			}

			// Measure pending space for this element.
			LayoutSlot slot = _state.CurrentLine.Slots[_state.CurrentSlotIndex];

			// Excel only: if element is a TextLayoutPart belonging to a non-merged and not-wrapped cell, then forcibly increase the 
			// slot width to the width of the element. This corresponds to neightbouring cells overlapping for-spaceless text into them.
			if(slot.AvailableWidth < element.Size.Width && element is TextLayoutPart)
			{
				if(_processingOptions.UseExcelCellsBehaviour)
				{
					TableCellContainer cellContainer = element.Container.ParentContainer as TableCellContainer;

					if(cellContainer != null && !cellContainer.IsMergedCell && !cellContainer.IsWrapText)
					{
						slot.AvailableWidth = element.Size.Width;
					}
				}
			}

			// If the element is pre-rendered, add it and complete the line.
			if(element is TextLayoutPart && ((TextLayoutPart)element).IsPreRendered)
			{
				_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] element is pre-rendered, exiting.");
				slot.AddElement(element);
				OnLineCompleted();
			}
			else if(slot.AvailableWidth >= element.Size.Width
				|| element is TextLayoutPart && ((TextLayoutPart)element).Text.Contains(' ')
				|| (element is LineBreakLayoutPart && HasInlineContent(_state.CurrentLine))
				|| (IsEmptyFullWidthLine(_state.CurrentLine) && IsAtomicElement(element))
			)
			{
				_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] can fit the element by width");

				// Add the element to the current line.
				slot.AddElement(element);

				// Update line height (only in case when we are adding an inline content).
				if(element.Size.Height > _state.CurrentLine.Height)
				{
					_state.CurrentLine.UpdateCrtLineHeight(element.InlineMetrics);
					OnLineHeightChanged();
				}

				// If this was a line break, move to the next line.
				if(element is LineBreakLayoutPart && !IsPageCompleted)
				{
					// Completes the line only if the break is still the last element; a height
					// change may have reflowed or moved content meanwhile.
					if(EnumerateCurrentLineContent().LastOrDefault() == element)
					{
						OnLineCompleted();
					}
				}
			}
			// If the element doesn't fit and this is an empty slot, force fitting the element into the slot width.
			else if(IsEmptyFullWidthLine(_state.CurrentLine) && element is TextLayoutPart)
			{
				_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] replacing text part with one entry composite text part");
				var tempElement = new CompositeTextLayoutPart((TextLayoutPart)element);
				AddInlineElement(tempElement);
			}
			// If the element is a composite text part on an empty line, split it so that the first part fits.
			else if(IsEmptyFullWidthLine(_state.CurrentLine) && element is CompositeTextLayoutPart)
			{
				CompositeTextLayoutPart compositeElement = (CompositeTextLayoutPart)element;
				_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] processing composite text part containing {0} entries", compositeElement.PartsCount);
				Pair<TextLayoutPart, TextLayoutPart> textSplit;
				CompositeTextLayoutPart leftOver = new CompositeTextLayoutPart(
					element.InlineMetrics,
					new SizeF(),
					element.Container)
				{
					// If text was word-broken and we did a rollback of the added parts, make sure the clipped text part
					// maintains all the important properties (e.g. font).
					GeneratingObject = element.GeneratingObject
				};
				TextLayoutPart lastPart = null;
				// Moves trailing parts into leftOver until the rest fits; the first part is
				// inserted at index 0 so leftOver keeps text order.
				while(compositeElement.Size.Width > slot.AvailableWidth)
				{
					lastPart = compositeElement.GetLastPart();
					compositeElement.Remove(lastPart);
					leftOver.Insert(0, lastPart);
				}

				// if we did a rollback of the composite element and the last remaining text was word broken
				// we split the remaining text again to make sure we don't have wrong word breaks comming from
				// pairwise kerning which is something the word break algo can't be aware of. 
				if(lastPart != null)
				{
					textSplit = SplitTextPart(
						lastPart,
						slot.AvailableWidth - compositeElement.Size.Width);
					// The split head is kept if it has text and fits, or if nothing else remains,
					// so at least some text is placed and the loop makes progress.
					if((textSplit.Item1.Text.Any() && (textSplit.Item1.Size.Width + compositeElement.Size.Width) <= slot.AvailableWidth)
						|| compositeElement.Size.Width == 0)
					{
						compositeElement.Add(textSplit.Item1);
						leftOver.Remove(leftOver.GetFirstPart());
						if(textSplit.Item2.Text.Any())
						{
							leftOver.Insert(0, textSplit.Item2);
						}
					}
				}
				// The shrunk composite is retried and must now fit; the leftover text is then
				// added as a new element after it.
				AddInlineElement(element);

				if(!leftOver.IsEmpty)
				{
					AddElement(leftOver);
				}
			}
			// If the element cannot be added, move to the next line that fits the element.
			else
			{
				_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] cannot fit the element by width");

				// Try to move to the next free normal-size slot.
				_state.CurrentSlotIndex = _state.CurrentLine.GetNextSlotIndex(_state.CurrentSlotIndex, element.Size.Width);
				// A negative index means no later slot on this line is wide enough.
				if(_state.CurrentSlotIndex >= 0)
				{
					_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] found new slot with index {0}", _state.CurrentSlotIndex);
					AddInlineElement(element);
				}
				else
				{
					_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] getting next line");

					// Captured before OnLineCompleted replaces the current line, as the
					// replacement always has zero height.
					bool isPreviousLineEmpty = _state.CurrentLine.IsEmpty && _state.CurrentLine.Height == 0;

					OnLineCompleted();

					// Get the desired next line size. Note that the original line could be approximated inexactly due
					// to huge sizes (like in case of canvas with width=0 and height > page height), and we really 
					// don't want to propagate the approximation problem - if a line is larger than the 
					// page content, we're cutting it to the page dimensions.
					SizeF desiredNextLineSize = element.Size;
					// Clamping to the page width keeps an over-wide element from never getting a
					// line; e.g. a 900pt wide canvas on a 500pt page asks for 500pt.
					if(element.Size.Width > _pageContentSize.Width)
					{
						desiredNextLineSize.Width = _pageContentSize.Width;
					}

					// Get the next line.
					_nestedCallsGuard.LogSubmortemDebug("[AddInlineElement] Calculating next line Y for LineY={0}, LineHeight={1}, IsEmptyLine={2}.", _state.CurrentLine.Y, _state.CurrentLine.Height, isPreviousLineEmpty);
					// An empty zero-height line means no slot fitted at this Y, so the search
					// skips to the next restriction boundary instead of adding 0.
					var nextLineY = isPreviousLineEmpty ? _state.Restrictions.GetNextLineStart(_state.CurrentLine.Y) : _state.CurrentLine.Y + _state.CurrentLine.Height;
					_nestedCallsGuard.LogSubmortemDebug("Calculated next line start Y: {0}, desired size: {1}, restrictions: {2}", nextLineY, desiredNextLineSize, this._state.Restrictions.ToString());
					LayoutLine nextLine = _state.Restrictions.GetNextLine(nextLineY, desiredNextLineSize);
					_nestedCallsGuard.LogSubmortemDebug("Calculated next line: {0}", nextLine == null ? "null" : $"Y={nextLine.Y}");

					// If a next line cannot be found, push the element to the remaining elements.
					if(nextLine == null)
					{
						_nestedCallsGuard.LogSubmortemDebug("Couldn't find place for the next line, completing the page.");
						// The current line's content goes first and this element after it, keeping
						// order on the next page.
						CompletePage(true);
						RemainingElements.Add(element);
					}
					else
					{
						// Setup new slot and try to add the element again.
						_nestedCallsGuard.LogSubmortemDebug("Replacing current line with the line found, and trying to add the element again.");
						_state.CurrentLine = nextLine;
						AddInlineElement(element);
					}
				}
			}

			// Flag that we are done.
			_nestedCallsGuard.DecreaseNestedCallsCount();
		}

		/// <summary>
		/// Handles the line height change.
		/// </summary>
		private void OnLineHeightChanged()
		{
			// detect page height oversize
			if((_state.CurrentLine.Y + _state.CurrentLine.Height) > _pageContentSize.Height)
			{
				// remove any overlayed and floating content on the completed page 
				if(_state.CurrentLine.ContainsFloatingContent)
				{
					// Drawings anchored in the overflowing line move to the next page, so their
					// denied regions are removed and the earlier lines reflowed without them.
					foreach(var element in EnumerateCurrentLineContent())
					{
						if(element.IsFloatingContent)
						{
							_state.Restrictions.RemoveDeniedRegion(element);
						}
					}

					var tempBuilder = new FixedDocumentPageBuilder(_pageDefinition, _pageContentSize, _state.Restrictions, new List<LayoutLine>(), _processingOptions, _suppressBreaksWithinWords);

					tempBuilder.ReflowContent(EnumerateProcessedLinesContent());
					tempBuilder.CompletePage();

					// abusing private memebers ;(
					_state.CompletedLines = tempBuilder._state.CompletedLines;
				}

				bool addRemainingElements = true;

				var addedElements = EnumerateCurrentLineContent();

				// A single atomic element that is taller than the page cannot be moved on without
				// looping, so it is kept as overflow.
				if(addedElements.Count() == 1
					&& IsAtomicElement(addedElements.First()))
				{
					// dont add that element..
					if(_state.CompletedLines.Count == 0)
					{
						// must avoid an endless loop, it can happen that the following page
						// is exactly as high as the oversized element
						addRemainingElements = false;
					}
					else if(_state.CompletedLines.Count == 1)
					{
						// Check whether the returned element is a TableRowLayoutPart and if it is a header and only row of the table, do not push it to the next page, because we would have a page
						// which contains only the header, which is senseless and users would dislike it. So we rather keep the overflow.
						var singleElement = EnumerateCurrentLineContent().Single();
						var firstCompletedElement = EnumerateProcessedLinesContent().FirstOrDefault();
						if(singleElement is TableRowLayoutPart
							&& firstCompletedElement != null
							&& firstCompletedElement is TableRowLayoutPart)
						{
							TableRowLayoutPart lineTableRowElement = (TableRowLayoutPart)singleElement;
							TableRowLayoutPart completedTableRowElement = (TableRowLayoutPart)firstCompletedElement;
							if(((TableRow)completedTableRowElement.GeneratingObject).IsHeader && ((TableRow)completedTableRowElement.GeneratingObject).GetParentTable() == ((TableRow)lineTableRowElement.GeneratingObject).GetParentTable())
							{
								// do not push the header
								addRemainingElements = false;
							}
						}
					}
				}

				// Passing false keeps the oversized line on this page instead of moving it into
				// RemainingElements.
				if(!addRemainingElements)
				{
					Logger.Warn("Page height was increased to fit an oversized content. Preview of this page may not be perfect, content overlap is possible.");
				}

				CompletePage(addRemainingElements);
			}
			else
			{
				// re-evaluate horizontal slots, height extension may change the slot confition
				var newSlots = _state.Restrictions.GetSlots(new RectangleF(0, _state.CurrentLine.Y, _pageContentSize.Width, _state.CurrentLine.Height));
				// Slots are compared by width only, so a taller line that crosses a drawing edge
				// forces a reflow of this line.
				if(!AreSlotsEqual(newSlots, _state.CurrentLine.Slots))
				{
					// Restrictions have changed. This can only happen if floating content exists.
					// Get all elements, create new LayoutLine and reflow content.
					var crtContent = EnumerateCurrentLineContent().ToArray();

					var newCurrentLine = new LayoutLine(_state.CurrentLine.Y, newSlots);
					// The new line keeps the grown metrics, so the reflow sees the same height as
					// the one that changed the slots.
					newCurrentLine.UpdateCrtLineHeight(_state.CurrentLine.Metrics);
					_state.CurrentLine = newCurrentLine;

					// Use exisiting line and processed lines to reflow content. We cannot 
					// create new lines here, because this would make Restrictions invalid, 
					// as Restrictions always work on the boundaries of all existing lines.

					ReflowContent(crtContent);

					if(IsPageCompleted)
					{
						// if there are any floating elements in the remaining elements, start a new page
						// otherwise just leave the current one.
						if(RemainingElements.Any(x => x.IsFloatingContent))
						{
							var tempBuilder = new FixedDocumentPageBuilder(_pageDefinition, _pageContentSize, _state.Restrictions, new List<LayoutLine>(), _processingOptions, _suppressBreaksWithinWords);

							tempBuilder.ReflowContent(EnumerateProcessedLinesContent());
							tempBuilder.CompletePage();

							// abusing private memebers ;(
							_state.CompletedLines = tempBuilder._state.CompletedLines;
						}
					}
				}
			}
		}

		/// <summary>
		/// Indicates if a line is empty and does not have inline content.
		/// </summary>
		private bool IsEmptyFullWidthLine(LayoutLine line)
		{
			// Multiple slots resulted from floating content.
			if(line.Slots.Length != 1)
			{
				return false;
			}
			// A single slot narrower than the page is also caused by a drawing, so such a line is
			// not treated as full width.
			if(line.Slots[0].Width < _pageContentSize.Width)
			{
				Logger.Debug($"IsEmptyFullWidthLine returned false (slot width is {line.Slots[0].Width}, page content width is {_pageContentSize.Width}).");
				return false;
			}

			return !HasInlineContent(line);
		}

		/// <summary>
		/// Checks if a line has inline content.
		/// </summary>
		private bool HasInlineContent(LayoutLine line)
		{
			// Only the first slot is checked; overlayed and floating elements do not count as
			// content.
			return line.Slots[0].Elements.Any(x => !x.IsOverlayedContent && !x.IsFloatingContent);
		}

		/// <summary>
		/// Splits a text part over two widths
		/// </summary>
		private Pair<TextLayoutPart, TextLayoutPart> SplitTextPart(TextLayoutPart word, float desiredWidth)
		{

			LineBreakingAlgorithm lb = new LineBreakingAlgorithm(
				word.Text,
				desiredWidth,
				true,
				false,
				false,
				true,
				word.Font,
				word.SpaceSize,
				word.TextMetricsPolicy,
				0);

			TextLayoutPart goInto = lb.GetNextWordPart(true);

			if(goInto == null)
			{
				// When nothing fits, an empty head of the same height is returned so the caller
				// can still move the whole word on.
				goInto = new TextLayoutPart("", new SizeF(0, word.Size.Height), word.InlineMetrics, word.Container, false);
			}
			goInto.Container = word.Container;
			goInto.GeneratingObject = word.GeneratingObject;
			goInto.Font = word.Font;
			goInto.SpaceSize = word.SpaceSize;
			goInto.TextMetricsPolicy = word.TextMetricsPolicy;

			// The tail width is the original width minus the head width, so e.g. a 60pt word split
			// with a 25pt head gives a 35pt tail, ignoring kerning changes.
			TextLayoutPart goOutside = new TextLayoutPart(lb.TextLeft(), new SizeF(word.Size.Width - goInto.Size.Width, word.Size.Height), word.InlineMetrics, word.Container, false);
			goOutside.GeneratingObject = word.GeneratingObject;

			goOutside.Font = word.Font;
			goOutside.SpaceSize = word.SpaceSize;
			goOutside.TextMetricsPolicy = word.TextMetricsPolicy;

			return new Pair<TextLayoutPart, TextLayoutPart>(goInto, goOutside);
		}

		public class Pair<T1, T2>
		{
			public T1 Item1 { get; private set; }
			public T2 Item2 { get; private set; }

			internal Pair(T1 first, T2 second)
			{
				Item1 = first;
				Item2 = second;
			}
		}

		#region MergeWordParts

		/// <summary>
		/// Hook for merging piecewise word parts back together; currently leaves the elements unchanged.
		/// </summary>
		private void MergeWordParts(List<InlineLayoutPart> elements)
		{
		}

		/// <summary>
		/// Checks whether two slot sets are equal (applies to current slot only)
		/// </summary>
		/// <param name="a">Old slots</param>
		/// <param name="b">New slots</param>
		/// <returns>True if equal, false otherwise</returns>
		private static bool AreSlotsEqual(LayoutSlot[] a, LayoutSlot[] b)
		{
			if(a.Length != b.Length)
			{
				return false;
			}

			for(int i = 0; i < a.Length; i++)
			{
				// Only widths are compared, not positions; same-width slots that moved sideways
				// count as equal.
				if(a[i].Width != b[i].Width)
				{
					return false;
				}
			}

			return true;
		}

		#endregion

		/// <summary>
		/// Handles the completion of the current line.
		/// </summary>
		private void OnLineCompleted()
		{
			// Add the current line to completed lines.
			if(!_state.CurrentLine.IsEmpty)
			{
				// Process current line before completing it.
				PreRenderCurrentLine();

				// Flag line compelted.
				CompletedLines.Add(_state.CurrentLine);
			}

			// Paragraph bottom spacing is added only when the line ends with the paragraph's last
			// line break; e.g. Y 100, height 14, spacing 6 puts the next line at 120.
			float lastLineBottomSpacing = 0;
			// make the last element the cause of next line generation
			var lastLineElement = EnumerateCurrentLineContent().LastOrDefault();
			// detect that the next Row should not be started and exclude bottom space from the current row
			if(lastLineElement != null && lastLineElement is LineBreakLayoutPart && ((LineBreakLayoutPart)lastLineElement).IsLastParagraphElement)
			{
				lastLineBottomSpacing = (float)lastLineElement.GeneratingObject.GetBottomSpacing();
				_state.CurrentLine.SetMargins(_state.CurrentLine.TopMargin, lastLineBottomSpacing);
			}

			// Calculate properties for the next line.
			float nextY = _state.CurrentLine.Y + _state.CurrentLine.Height + lastLineBottomSpacing;
			// The new line starts with zero height; its slots are recomputed as elements raise it.
			_state.CurrentLine = new LayoutLine(nextY, _state.Restrictions.GetSlots(new RectangleF(0, nextY, _pageContentSize.Width, 0)));
			_state.CurrentSlotIndex = 0;
		}

		/// <summary>
		/// Applies post-processing to the current line.
		/// </summary>
		private void PreRenderCurrentLine()
		{
			// Do alignment.
			foreach(var crtSlot in _state.CurrentLine.Slots)
			{
				var slotItems = crtSlot.Elements;
				if(slotItems.Count == 0)
				{
					continue;
				}

				// Find the paragraph containing the slot.
				Paragraph paragraph = FindParagraph(slotItems.Last());
				if(paragraph == null)
				{
					// This returns instead of continuing, so slots after one without a paragraph
					// are neither tab-adjusted nor aligned.
					return;
				}

				// Apply tab processing.
				float offset = (float)TabAlgorithm.AdjustLastTab(slotItems, crtSlot.ContentEndX, crtSlot.AvailableWidth);
				crtSlot.ConsumeWidth(offset);

				// Apply horizontal alignment.
				HorizontalAlignmentAlgorithm.ProcessLine(slotItems, paragraph, crtSlot.Width, _processingOptions.AnchorCenter);

				// Apply vertical alignment.
				BaselineAlignmentAlgorithm.ProcessLine(slotItems);
			}
		}

		/// <summary>
		/// Finds the paragraph that holds a specified element.
		/// </summary>
		/// <param name="element">An element inside the paragraph.</param>
		/// <returns>Paragraph or null if the specified element is not within any known paragraph</returns>
		private static Paragraph FindParagraph(InlineLayoutPart element)
		{
			if(element.GeneratingObject is Paragraph)
			{
				return (Paragraph)element.GeneratingObject;
			}

			return element.GeneratingObject.GetAncestor<Paragraph>();
		}

		int _reflowCount;

		/// <summary>
		/// Reflows a set of content elements.
		/// </summary>
		private void ReflowContent(IEnumerable<InlineLayoutPart> elements)
		{
			_reflowCount++;
			Stopwatch stopWatch = Stopwatch.StartNew();
			Logger.Debug($"Reflow called #{_reflowCount} times");

			// Add all current content elements as new.
			foreach(var element in elements)
			{
				// Once the page fills during a reflow, the rest of the sequence goes to
				// RemainingElements in order.
				if(IsPageCompleted)
				{
					RemainingElements.Add(element);
					continue;
				}

				// Floating elements are put back into the current slot directly; their denied
				// regions already exist, and AddElement would add them again.
				if(element.IsFloatingContent)
				{
					_state.CurrentLine.Slots[_state.CurrentSlotIndex].AddElement(element);
					_state.CurrentLine.ContainsFloatingContent = true;
				}
				else
				{
					AddElement(element);
				}
			}
			stopWatch.Stop();
			Logger.Debug($"Reflow took {stopWatch.ElapsedMilliseconds} ms");

		}

		/// <summary>
		/// Gets the denied region (rectangle) for the floating element.
		/// </summary>
		private RectangleF GetDeniedRegionForFloatingElement(InlineLayoutPart element)
		{
			DrawingObject drawing = (DrawingObject)element.GeneratingObject;
			// X and Y are relative to the page content area, so page-relative offsets subtract the
			// page margins.
			PointF deniedRegionLocation = new Point(0, 0);
			SizeF deniedRegionSize = new Size();

			// Top-and-bottom wrapping blocks the full content width, so no text can sit beside the
			// drawing.
			if(drawing.Wrap == Wrap.TopAndBottom)
			{
				deniedRegionLocation.X = 0;
				deniedRegionSize.Width = _pageContentSize.Width;
			}
			else if(drawing.Wrap == Wrap.Square)
			{
				if(drawing.HRelativeTo == HRelativeTo.Page)
				{
					deniedRegionLocation.X = drawing.X - _pageDefinition.MarginLeft;
				}
				else if(drawing.HRelativeTo == HRelativeTo.Margin
					|| drawing.HRelativeTo == HRelativeTo.LeftMargin
					|| drawing.HRelativeTo == HRelativeTo.Column)
				{
					if(drawing.HAlign == HAlign.Right)
					{
						// Right alignment measures the offset from the right edge; e.g. width 500,
						// drawing 100, offset 10 gives X 390.
						deniedRegionLocation.X = _pageContentSize.Width - element.Size.Width - drawing.X;
					}
					else if(drawing.HAlign == HAlign.Center)
					{
						// Centred: e.g. width 500, drawing 100, offset 10 gives X 210.
						deniedRegionLocation.X = (_pageContentSize.Width - element.Size.Width) / 2 + drawing.X;
					}
					else
					{
						deniedRegionLocation.X = drawing.X;
					}
				}
				else if(drawing.HRelativeTo == HRelativeTo.None)
				{
					if(drawing.HAlign == HAlign.Right)
					{
						deniedRegionLocation.X = _pageContentSize.Width - element.Size.Width - drawing.X;
					}
					else if(drawing.HAlign == HAlign.Center)
					{
						deniedRegionLocation.X = (_pageContentSize.Width - element.Size.Width) / 2 + drawing.X;
					}
					else
					{
						deniedRegionLocation.X = drawing.X;
					}
				}
				else
				{
					Logger.Warn($"Unsupported HRelativeTo value for floating drawing: {drawing.HRelativeTo}.");
					deniedRegionLocation.X = drawing.X;
				}

				deniedRegionSize.Width = element.Size.Width;
			}
			else
			{
				Logger.Warn($"Unsupported Wrap value for floating drawing: {drawing.Wrap}.");
				deniedRegionLocation.X = 0;
				deniedRegionSize.Width = _pageContentSize.Width;
			}

			if(drawing.VRelativeTo == VRelativeTo.Page)
			{
				deniedRegionLocation.Y = drawing.Y - _pageDefinition.MarginTop;
			}
			else if(drawing.VRelativeTo == VRelativeTo.Margin || drawing.VRelativeTo == VRelativeTo.TopMargin)
			{
				deniedRegionLocation.Y = drawing.Y;
			}
			else if(drawing.VRelativeTo == VRelativeTo.Paragraph
				|| drawing.VRelativeTo == VRelativeTo.Text
				|| drawing.VRelativeTo == VRelativeTo.Line
				|| drawing.VRelativeTo == VRelativeTo.None)
			{
				// locations of type VRelativeTo.Par have negative offsets
				if(drawing.Y < 0)
				{
					Logger.Warn($"Unsupported (negative) value {drawing.Y} for Y offset for floating drawing with VRelativeTo {drawing.VRelativeTo}. Setting offset to 0.");
					deniedRegionLocation.Y = FindContainerY(element);
				}
				else
				{
					deniedRegionLocation.Y = drawing.Y + FindContainerY(element);
				}
			}
			else
			{
				Logger.Warn($"Unsupported VRelativeTo value for floating drawing: {drawing.VRelativeTo}.");
				deniedRegionLocation.Y = drawing.Y;
			}

			deniedRegionSize.Height = element.Size.Height;

			return new RectangleF(deniedRegionLocation, deniedRegionSize);
		}

		/// <summary>
		/// Adds a new denied region to the region evaluator (handles floating content).
		/// </summary>
		private void AddDeniedRegion(SlotEvaluator existingRegions, RectangleF newRegion, InlineLayoutPart newRegionOwner)
		{
			DrawingObject drawing = newRegionOwner.GeneratingObject as DrawingObject;

			if(drawing != null && !drawing.AllowOverlap)
			{
				// move to the first non-overlapping location
				bool overlaps = existingRegions.IntersectsDeniedRegions(newRegion);

				if(overlaps)
				{
					Logger.Warn("Found a floating object which overlaps with other floating drawings on the page, but has 'allowOverlap' attribute set to false. Trying to move the drawing to eliminate overlaps. The resulting preview of this page may be slightly different comparing to the original document.");
				}

				float yOrigin = newRegion.Y;

				// The region steps down by restriction boundaries until it no longer overlaps or
				// reaches the page bottom.
				while(newRegion.Bottom < _pageContentSize.Height && overlaps)
				{
					newRegion.Y = existingRegions.GetNextLineStart(newRegion.Y);

					overlaps = existingRegions.IntersectsDeniedRegions(newRegion);
				}

				// need to move the drawing physically
				if(newRegion.Y > yOrigin)
				{
					// The drawing's own "y" attribute is changed by the same shift, so rendering
					// matches the moved denied region.
					drawing.Attributes["y"] =
						(Convert.ToSingle(drawing.Attributes["y"]) + (newRegion.Y - yOrigin)).ToString();
				}
			}

			existingRegions.AddDeniedRegion(newRegion, newRegionOwner);
		}

		/// <summary>
		/// Finds the Y coordinate for the element container to complete absolute position ot floating drawing.
		/// </summary>
		private float FindContainerY(InlineLayoutPart element)
		{
			var container = element.Container;

			// loop through existing lines
			foreach(var line in _state.CompletedLines.Union(new[] { _state.CurrentLine }))
			{
				if(line.FindContainer() == container)
				{
					// For topfloating we use the line start, even if relative to paragraph
					// we should use only the first line which also has content, which is detected by non-floating, non-overlayed elements
					if(line.Slots.Any(x => x.Elements.Any(y => !y.IsFloatingContent && !y.IsOverlayedContent)))
					{
						return line.Y;
					}
				}
			}

			// cannot find container, fall back to current line
			return _state.CurrentLine.Y;
		}

		/// <summary>
		/// Checks if an element is an atomic element. Atomic element is the one that occupies one or more full lines,
		/// such as a table.
		/// </summary>
		private bool IsAtomicElement(InlineLayoutPart element)
		{
			// if its a partitioned text, retrieve the last part and do the test on it
			if(element is CompositeTextLayoutPart)
			{
				// With word breaks suppressed, no text is split, so any text is treated as atomic.
				if(_suppressBreaksWithinWords == true)
				{
					// if breaks within words are suppressed, any partitioned text must be atomic, since we're not allowed to split it
					return true;
				}

				var lastPart = ((CompositeTextLayoutPart)element).GetLastPart();
				// A composite is atomic only if it holds a single part that is itself atomic.
				return lastPart == ((CompositeTextLayoutPart)element).GetFirstPart() && IsAtomicElement(lastPart);
			}

			if(element is TextLayoutPart)
			{
				if(_suppressBreaksWithinWords == true)
				{
					// if breaks within words are suppressed, any text must be atomic, since we're not allowed to split it
					return true;
				}

				// note: this is not true for text, but for now it forces non-logging of text other than atom size
				//  we need this at least for lorem ipsum text tests
				return ((TextLayoutPart)element).Text.Length <= 1;
			}

			return true;
		}

		/// <summary>
		/// Indicates if the page being built does not contain any content yet.
		/// </summary>
		/// <returns><c>true</c> if <see cref="FixedDocumentPageBuilder"/> does not contain any content yet; <c>false</c> otherwise.</returns>
		public bool IsEmpty => !EnumerateAllContent().Any();

		/// <summary>
		/// Recalculates the tab width for the specified tab part
		/// </summary>
		/// <param name="tabPart">The tab that shall be recalulated.</param>
		/// <param name="crtX">The X position of the current slot.</param>
		private void RecalculateTabWidth(TabLayoutPart tabPart, float crtX)
		{
			XmlObject elem = tabPart.GeneratingObject;
			Paragraph parent = elem.GetAncestor<Paragraph>();

			// retrieve the current settings
			LayoutInfo.MeasureText(" ", tabPart.Font, tabPart.TextMetricsPolicy);
			float availableWidth = _state.CurrentLine.Slots[_state.CurrentSlotIndex].AvailableWidth;

			// when prerendered, the current line already holds the pre-rendered content,
			// so we need to adjust the crt X coordiante first because otherwise all the 
			// calculations of the codebase below will yield wrong results

			var preParts = EnumerateCurrentLineContent().ToList();
			// Any pending tab in the line is adjusted first, so crtX reflects where the content
			// really ends before the next stop is found.
			float preRenderedOffset = (float)TabAlgorithm.AdjustLastTab(preParts, crtX, availableWidth);

			// adjust the creation widht as well
			crtX += preRenderedOffset;

			// Also update the current slot to be consistent
			_state.CurrentLine.Slots[_state.CurrentSlotIndex].ConsumeWidth(preRenderedOffset);

			// figure out the current indent
			float indentX = 0;
			if(parent != null)
			{
				indentX = (float)parent.GetLeftSpacing();
			}

			// determine the current absolute X coordinate in page
			float crtPageX = indentX + crtX;

			// Honor alignment from custom tab stops over default
			TabStopInfo tabStopInfo = TabAlgorithm.GetDistanceToNextCustomTabStop(parent.TabStops, crtPageX, indentX, 0, availableWidth, 0);

			// Use the default or the probing result.
			if(tabStopInfo == null)
			{
				// for document probing we need to honour the positional information
				// of the run (if supplied)

				var positionInfo = elem.Properties.GetProperty("posInfo");
				// posInfo is expected as "type:pattern"; other forms fall back to the default tab
				// stop type and pattern.
				var positionInfoParts = positionInfo.Split(':');

				if(positionInfo != string.Empty && positionInfoParts.Length == 2)
				{
					// apply the custom tab values
					var type = TabAlgorithm.GetTabStopTypeFromString(positionInfoParts[0]);
					var pattern = TabAlgorithm.GetTabPatternFromString(positionInfoParts[1]);
					tabStopInfo = TabAlgorithm.GetDistanceToNextPositionalTabStop(
						type,
						pattern,
						crtPageX,
						indentX,
						0,
						availableWidth,
						0,
						_pageDefinition.DefaultTabStopWidth);
				}
				else
				{
					// use defaults
					tabStopInfo = TabAlgorithm.GetDistanceToNextPositionalTabStop(LayoutInfo.DefaultTabStopType, LayoutInfo.DefaultTabPattern, crtPageX, indentX, 0, 0, 0, _pageDefinition.DefaultTabStopWidth);
				}
			}

			// retrieve the values...
			float measured = (float)tabStopInfo.MeasuredLengthTo;
			string pat = TabAlgorithm.GetPatternString(tabStopInfo.Pattern);
			// The fill pattern is measured with the tab's own font so the rendered leader width
			// matches.
			SizeF actual = LayoutInfo.MeasureText(
				pat,
				tabPart.Font,
				tabPart.TextMetricsPolicy);

			// re-initialize
			tabPart.Reinitialize(measured, pat, actual.Width, tabStopInfo, (float)tabStopInfo.ActualLengthTo);
		}
	}
}
