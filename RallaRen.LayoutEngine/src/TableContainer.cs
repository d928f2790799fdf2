using System.Collections.Generic;
using System.Xml;

namespace RallaRen.LayoutEngine
{
    /// <summary>
    /// Writes a table element with borders, margins and one table-column element per processed
    /// column.
    /// </summary>
    internal class TableContainer : LayoutPartContainer
    {
        private readonly Table _table;

        public TableContainer(Table table)
        {
            _table = table;
        }

        public override void WriteContainerBegin(XmlWriter pen)
        {
            pen.WriteStartElement("table");             // table
            if (_table.HasAllBorders)                      
            {                                                    // Draw all borders
                pen.WriteAttributeString("all-borders", "1");
            }

            var tableProps = new[]
                {
                    "border-top-width", "border-right-width", "border-bottom-width", "border-left-width",
                    "border-top-color", "border-right-color", "border-bottom-color", "border-left-color",
                    "margin-top", "margin-right", "margin-bottom", "margin-left",
                };
            foreach (var prop in tableProps)
            {
                if (prop == "margin-top" && ContainerExtraOffset - (float) _table.GetTopSpacing() > 0)
                    continue;
                _table.Properties.WriteProperty(prop, pen);
            }

            //the margin.top of the container cannot be written if a top floating element is bigger than the table
            //will calculate the necessar top offset manually
            //get extraY offset (top of container in relation with previous element)
            //check the top offset value to see if it's bigger than table top padding
            var containerTopOffset = ContainerExtraOffset;
            // Only the excess of the extra offset over the table's top spacing is written. For
            // example, an offset of 30 and spacing of 10 give margin-top 20.
            var diffTopOffsetTopPadding = containerTopOffset - (float) _table.GetTopSpacing();
            if (diffTopOffsetTopPadding > 0)
            {
                //the margin top must be written manually, equal to the diffTopoffset
                pen.WriteAttributeString("margin-top", diffTopOffsetTopPadding.ToString());
            }

            //Process columns in order to get effective width
            foreach (var column in _table.ProcessColumns())
                AddTableColumn(pen, column);
        }

        public override void WriteContainerEnd(XmlWriter pen, List<LayoutLine> lines)
        {
            pen.WriteEndElement();
        }

        private void AddTableColumn(XmlWriter pen, TableColumn column)
        {
            pen.WriteStartElement("table-column");
            pen.WriteAttributeString("width", column.Width.ToString());
            // Repeat lets one table-column element stand for several equal columns.
            pen.WriteAttributeString("repeat", column.Repeat.ToString());
            pen.WriteEndElement();
        }
    }
}
