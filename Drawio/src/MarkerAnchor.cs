/*
 * Holds one marker anchor of a Shape: its id, position, size, cursor, style, action and
 * visibility. The constructor copies every argument, but GuiShape stays null until it is assigned.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Drawio.Common;
using System.Reactive.Subjects;

namespace Drawio
{
  class MarkerAnchor
	{
		public MarkerAnchor(Shape master, int id, double x, double y, int size, Cursor cursor, MarkerStyle mstyle, MarkerAction mtype, bool isVisible, bool isEnabled = true)
		{
			this.Master = master;
			this.Id = id;
			this.X = x;
			this.Y = y;
			this.Size = size;
			this.Cursor = cursor;
			this.MType = mtype;
			this.MStyle = mstyle;
			this.IsVisible = isVisible;
			this.IsEnabled = isEnabled;
		}

		public Shape Master { get; set; }

		public int Id { get; set; }

		public double X { get; set; }

		public double Y { get; set; }

		public int Size { get; set; }

		public Cursor Cursor { get; set; }

		public MarkerStyle MStyle { get; set; }

		public MarkerAction MType { get; set; }

		/// <summary>
		/// This is a public field, not a property, and the constructor always overwrites its
		/// initializer; isEnabled defaults to true when omitted.
		/// </summary>
		public bool IsEnabled = true;

		public bool IsVisible { get; set; }

		public InputElement GuiShape { get; set; }
	}
}
