/*
 * A ComboBox that draws its own items: an optional icon at the left of each row, a text colour
 * chosen per item, and separator rows drawn as a grey line. Separator rows cannot stay selected,
 * because picking one puts the previous selection back without telling subscribers that anything
 * changed.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System;
using Microsoft.Win32;
using System.Drawing;

namespace QueryBuilder
{
    public class ImageComboBox : ComboBox
    {
        private static readonly Pen SEPARATOR_PEN = new Pen(new SolidBrush(System.Drawing.Color.Gray));
        private List<int> separators = new List<int>();
        /// <summary>
        /// Maps an item object to its text colour. Hashtable lookups use the item's own Equals and
        /// GetHashCode, so two equal items share one colour. Items not in the table are drawn in
        /// the row's fore colour.
        /// </summary>
        private System.Collections.Hashtable _itemColorTable = new System.Collections.Hashtable();
        private Icon _icon;
        /// <summary>
        /// The last selection that was not a separator, put back when a separator is picked; null
        /// until the first real selection.
        /// </summary>
        private object _previouslySelectedItem;
        private bool _ignoreEvents;

        public ImageComboBox()
        {
            this.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
        }

        public void ResetAllItemsColor()
        {
            _itemColorTable.Clear();
        }

        public void SetItemColor(Object item, System.Drawing.Color color)
        {
            if (_itemColorTable.ContainsKey(item))
                _itemColorTable[item] = color;
            else
                _itemColorTable.Add(item, color);
        }

        public Icon Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        /// <summary>
        /// Marker type: adding an instance to Items gives a separator row.
        /// </summary>
        public class Separator
        {
        }

        protected override void OnSelectedValueChanged(EventArgs e)
        {
            // Set while a separator selection is being undone. Assigning SelectedItem raises this
            // method again, and the nested call returns at once.
            if (_ignoreEvents)
            {
                return;
            }

            if (this.SelectedItem is Separator)
            {
                _ignoreEvents = true;
                this.SelectedItem = _previouslySelectedItem;
                _ignoreEvents = false;
            }
            else
            {
                _previouslySelectedItem = this.SelectedItem;
                base.OnSelectedValueChanged(e);
            }
        }

        protected override void OnDrawItem(System.Windows.Forms.DrawItemEventArgs ea)
        {
            // The index is -1 when there is no item to draw, such as an empty edit area.
            if (ea.Index < 0)
                return;

            Rectangle rect = ea.Bounds;
            // Separator rows get neither background nor focus rectangle, only the line across the
            // middle of the row.
            if (this.Items[ea.Index] is Separator)
            {
                // Draw a line if the item in the list is a separator
                int y = rect.Top + rect.Height / 2;

                ea.Graphics.DrawLine(SEPARATOR_PEN, rect.Left, y, rect.Right, y);
            }
            else
            {
                ea.DrawBackground();
                ea.DrawFocusRectangle();

                int left = rect.Left;
                // Draw the icon if the icon is not null.
                if (_icon != null)
                {
                    ea.Graphics.DrawIcon(_icon, new Rectangle(rect.Left, rect.Top, 16, 16));
                    // The same icon is drawn on every row, and the text starts one pixel past the
                    // 16-pixel icon.
                    left += 17;
                }
                Object item = this.Items[ea.Index];

                SolidBrush sb = null;
                if (item != null && _itemColorTable.Contains(item))
                {
                    System.Drawing.Color color = (System.Drawing.Color)_itemColorTable[item];
                    sb = new SolidBrush(color);
                }

                if (sb == null)
                    sb = new SolidBrush(ea.ForeColor);

                string comboBoxText = this.GetItemText(this.Items[ea.Index]);
                ea.Graphics.DrawString(comboBoxText, ea.Font, sb, left, rect.Top);
                sb.Dispose();
            }

            base.OnDrawItem(ea);
        }
    }
}
