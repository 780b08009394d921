/*
 * Pairs a fixed Master shape with a Gui element that starts null.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Drawio
{
  class MarkerFrame
	{
		public MarkerFrame(Shape master)
		{
			this.Master = master;
		}

		public InputElement Gui { get; set; }

		public Shape Master { get; }
	}
}
