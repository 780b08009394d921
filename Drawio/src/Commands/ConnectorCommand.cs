using System;
using System.Collections.Generic;
using Drawio.Shapes;

namespace Drawio.Commands
{
    /// <summary>
    /// Draws a connector between two jacks. The connector exists from the start (so that data
    /// can be bound to it before the command runs); it joins its jacks and the page on Execute.
    /// </summary>
    public class ConnectorCommand : EditCommand
    {
        public ConnectorCommand(DrawingEditor editor, string title, ConnShape connector, Func<IEnumerable<object>> touched, Action doIt, Action<bool> notify)
            : base(editor, title, touched, doIt, notify)
        {
            Connector = connector ?? throw new ArgumentNullException(nameof(connector));
            Page = editor.ActivePage;
        }

        public ConnShape Connector { get; }
    }
}
