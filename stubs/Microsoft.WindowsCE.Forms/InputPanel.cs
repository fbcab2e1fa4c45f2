// Stand-in for the hand-held's soft keyboard (Microsoft.WindowsCE.Forms.InputPanel): a desktop
// has none, so Enabled only keeps its value.
using System.ComponentModel;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel : Component
	{
		public InputPanel()
		{
		}

		public bool Enabled { get; set; }
	}
}
