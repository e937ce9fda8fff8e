using System;
using System.Windows.Forms;
using System.Drawing;

namespace QueryBuilder
{
	public class MutliSelectionListBox : CheckedListBox
	{
		const int CHECKBOX_WIDTH	= 16;
		const int ICON_WIDTH		= 16;
		const int MAX_HEIGHT		= 150;
		private System.Drawing.Icon icon;
		private System.ComponentModel.IContainer components;

		
        public MutliSelectionListBox()
		{
			InitializeComponent();
		}

		public MutliSelectionListBox(System.ComponentModel.IContainer container)
		{
			InitializeComponent();
		}


		protected override void OnSelectedIndexChanged(EventArgs e)
		{
            base.OnSelectedIndexChanged(e);
            // Repaints the list so the highlight moves from the old selected row to the new one.
            Invalidate();
        }

		public void ResizeHeight()
		{
			int	count	= System.Math.Max(1, Items.Count);

			// One row more than the item count, with an empty list still counted as one item. With
			// ItemHeight 13 and 5 items: 13 * 6 = 78; with 20 items 273 is capped at MAX_HEIGHT,
			// 150.
			int height	= ItemHeight * (count + 1);
			Height		= System.Math.Min(height, MAX_HEIGHT);
		}
		/// <summary>
		/// Draws an item with its check box, optional icon and text.
		/// </summary>
		/// <param name="ea">The <see cref="System.Windows.Forms.DrawItemEventArgs"/> instance containing the event data.</param>
		protected override void OnDrawItem(DrawItemEventArgs ea)
		{
			if(ea.Index < 0)
				// nothing to paint
				return;

			// draw selection rectangle - this rectangle is for the state image area
			Rectangle rcSelect	= ea.Bounds;
			if (ea.Index == SelectedIndex)
				ea.Graphics.FillRectangle(SystemBrushes.Highlight, rcSelect);
			else ea.Graphics.FillRectangle(SystemBrushes.Window, rcSelect);


			//call base to draw the state images
			base.OnDrawItem(ea);

			//draw the text part
			Rectangle rcText	= new Rectangle(ea.Bounds.X + CHECKBOX_WIDTH - 2, ea.Bounds.Y, ea.Bounds.Width - CHECKBOX_WIDTH + 2, ea.Bounds.Height);
			// draw selection rectangle - this rectangle is for the icon and text area
			if(ea.Index == SelectedIndex)
				ea.Graphics.FillRectangle(SystemBrushes.Highlight, rcText);
			else ea.Graphics.FillRectangle(SystemBrushes.Window, rcText);

			// Text starts after the check box, plus the icon if set. With an icon it is Left + 33,
			// without one Left + 17.
			int xPos		= rcSelect.Left;
			// check if an image is specified
			if (icon != null)
			{
				// draw the image
				ea.Graphics.DrawIcon(icon, new Rectangle(rcSelect.Left + CHECKBOX_WIDTH, rcSelect.Top, ICON_WIDTH, ICON_WIDTH));
				// adjust string position
				xPos		+= CHECKBOX_WIDTH + ICON_WIDTH + 1;
			}
			else xPos	+= CHECKBOX_WIDTH + 1;

			// draw the text
			SolidBrush	solidBrush	= new SolidBrush(ea.ForeColor);
			// Skips the text when the index is past the current items.
			if(ea.Index < Items.Count)
			{
				string	text	= GetItemText(Items[ea.Index]);
				ea.Graphics.DrawString(text, ea.Font, solidBrush, xPos,rcSelect.Top);
			}
			solidBrush.Dispose();
		}


		public System.Drawing.Icon Icon
		{
			get { return icon; }
			// Setting the icon does not repaint; it shows on the next paint.
			set { icon = value; }
		}
		/// <summary>
		/// Release unmanaged resources.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
	}
}
