using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace GLib 
{
	internal class ImageGroupBox : System.Windows.Forms.GroupBox
	{

		//STATE
		private System.Drawing.Image _Image;
		/// <summary>
		/// Keep this in step with the DefaultValue attribute on ImageAlign, or the designer will
		/// serialise TopRight as a change.
		/// </summary>
		private System.Drawing.ContentAlignment _ImageAlign = System.Drawing.ContentAlignment.TopRight;

		/// <summary>
		/// Gets/sets the image that will be displayed on the control.
		/// </summary>
		[
			Category("Appearance"),
			Description("The image that will be displayed on the control."),
			DefaultValue(null),
			Browsable(true)
		]
		public System.Drawing.Image Image 
		{
			get { 
				return _Image; 
			}
			set {
				// Repaint only on a real change, so assigning the same image again costs no
				// redraw.
				if (_Image != value) {
					_Image = value;
					this.Invalidate();
				}
			}
		} // Image

		/// <summary>
		/// Gets/sets the alignment of the image that will be displayed on 
		/// the control (topleft, topright, bottomleft, bottomright, middle, etc)
		/// </summary>
		[
			Category("Appearance"),
			Description("The alignment of the image that will be displayed on the control."),
			DefaultValue(System.Drawing.ContentAlignment.TopRight),
			Browsable(true)
		]
		public System.Drawing.ContentAlignment ImageAlign 
		{
			get { 
				return _ImageAlign; 
			}
			set {
				if (_ImageAlign != value ) {
					_ImageAlign = value;
					this.Invalidate();
				}
			}
		} // ImageAlign


		protected override void OnPaint(PaintEventArgs e)
		{
			// The base group box paints first, so the image is drawn over its border and caption.
			base.OnPaint (e);
			if (_Image != null) 
			{
				// draw the image at the configured alignment
				Rectangle r = this.ClientRectangle;
				r.Width -= this.Padding.Horizontal;
				int imageWidth = _Image.Width;
				int imageHeight = _Image.Height;
				int x = 0;
				int y = 0;

				switch (_ImageAlign) 
				{
					case ContentAlignment.TopLeft:
						x = r.Left;
						y = r.Top;
						break;
					case ContentAlignment.TopCenter:
						// Integer division rounds the centre down, e.g. a width of 100 and an
						// image of 31 gives an offset of 34. An image larger than the client area
						// gives a negative offset.
						x = r.Left + ((r.Width - imageWidth) / 2);
						y = r.Top;
						break;
					case ContentAlignment.TopRight:
						x = r.Left + (r.Width - imageWidth);
						y = r.Top;
						break;
					case ContentAlignment.MiddleLeft:
						x = r.Left;
						y = r.Top + ((r.Height - imageHeight) / 2);
						break;
					case ContentAlignment.MiddleCenter:
						x = r.Left + ((r.Width - imageWidth) / 2);
						y = r.Top + ((r.Height - imageHeight) / 2);
						break;
					case ContentAlignment.MiddleRight:
						x = r.Left + (r.Width - imageWidth);
						y = r.Top + ((r.Height - imageHeight) / 2);
						break;
					case ContentAlignment.BottomLeft:
						x = r.Left;
						y = r.Top + (r.Height - imageHeight);
						break;
					case ContentAlignment.BottomCenter:
						x = r.Left + ((r.Width - imageWidth) / 2);
						y = r.Top + (r.Height - imageHeight);
						break;
					case ContentAlignment.BottomRight:
						x = r.Left + (r.Width - imageWidth);
						y = r.Top + (r.Height - imageHeight);
						break;
				}
				// The image keeps inside the left and right padding; the vertical position ignores
				// padding.
				x += this.Padding.Left;

				e.Graphics.DrawImage(_Image, x, y);
			}
		} // OnPaint

	} // ImageGroupBox
} // GLib
