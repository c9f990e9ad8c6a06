/*
 * A content control the user drags with the mouse: it captures the mouse on press and shifts its
 * render translation while captured, and Left and Top report the accumulated offset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace PridaTix
{
	public class Dragger : ContentControl
	{
		private Point mouseDownPt;
		TranslateTransform translation = new TranslateTransform();

		public Dragger()
		{
			this.RenderTransform = translation;
		}


		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);

			mouseDownPt = e.GetPosition(this);
			this.CaptureMouse();
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			this.ReleaseMouseCapture();

		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			if (this.IsMouseCaptured)
			{

				// Positions are in the control's own space, which the translation also moves, so
				// each move adds only the new offset: press at (10,10), move to (15,12), shift by
				// (5,2), and the cursor is back at (10,10).
				Vector mouseDeltaPos = e.GetPosition(this) - mouseDownPt;

				translation.X += mouseDeltaPos.X;
				translation.Y += mouseDeltaPos.Y;

			}
		}

		/// <summary>
		/// Returns the offset from the layout position, not the position in the parent.
		/// </summary>
		public double Left()
		{
			try
			{
				return translation.X;
			}
			catch
			{
				return 0;
			}
		}

		public double Top()
		{
			try
			{
				return translation.Y;
			}
			catch
			{
				return 0;
			}
		}
	}
}
