/*
 * Defines an empty NativeWindow subclass; nothing here handles messages or creates a window
 * handle.
 */
namespace BalloonCS
{
	using System.Drawing.Imaging;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;

	internal class BalloonTool : NativeWindow
	{
		public BalloonTool()
		{

		}
	}
}
