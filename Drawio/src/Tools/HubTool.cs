using System;
using Avalonia.Input;
using Drawio.Shapes;

namespace Drawio.Tools {

	/// <summary>
	/// Hubs are not drawn or grabbed; only their connections are edited.
	/// </summary>
	sealed class HubTool: Tool {

		public HubTool(Driver driver): base(driver) {
		}

		public override Type ShapeType
			=> typeof(HubShape);

		public override DrawTool DrawTool
			=> DrawTool.Hub;

		/// <summary>Рисования не будет - редактируются только соединения.</summary>
		public override void Draw(DrawState state, double x, double y) {
		}

		/// <summary>Захват места не будет.</summary>
		public override EditMode GetMode(double x, double y) {
			// None keeps the pointer from starting a move or resize on a hub.
			return EditMode.None;
		}

	} // class HubTool

}
