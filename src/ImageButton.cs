using System.Drawing;
using System.Windows.Forms;

namespace mtelnet
{
	/// <summary>
	/// A button that shows an image; Click comes from Control.
	/// </summary>
	public class ImageButton : Control
	{
		public Image Image { get; set; }

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.DrawImage(Image, 0, 0);
			base.OnPaint(e);
		}
	}
}
