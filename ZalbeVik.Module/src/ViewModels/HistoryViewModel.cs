/*
 * Shows the editor's command stack as two lists for a history panel: commands at or below the
 * stack's current index are undoable, and those above it are redoable. Both lists are rebuilt in
 * full each time the stack raises its change event. The undo and redo commands apply the selected
 * count to the stack and then reset it. Each is enabled only while the module accepts that count.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;

using ReactiveUI;

using IxmeDex.DOM;

using ZalbeVik.Module.Models;
using ZalbeVik.Reactive;

namespace ZalbeVik.Module.ViewModels {
	public class HistoryViewModel : ViewModel {
		readonly Module module;
		readonly Drawio.CommandStack stack;

		public ObservableCollection<CommandView> UndoCommands { get; private set; } = new ObservableCollection<CommandView>();

		public ObservableCollection<CommandView> RedoCommands { get; private set; } = new ObservableCollection<CommandView>();

		public HistoryViewModel(Module module) {
			this.module = module ?? throw new ArgumentNullException(nameof(module));

			stack = module.Editor.CommandStack;
			// Nothing fills the lists here, so they stay empty until the stack first raises its
			// change event.
			stack.OnChanged += (_, __) => FillCommands();
		}

		int selectedUndoCount;
		public int SelectedUndoCount {
			get => selectedUndoCount;
			set { selectedUndoCount = value; OnPropertyChanged(nameof(SelectedUndoCount)); }
		}

		int selectedRedoCount;
		public int SelectedRedoCount {
			get => selectedRedoCount;
			set { selectedRedoCount = value; OnPropertyChanged(nameof(SelectedRedoCount)); }
		}

		void FillCommands() {
			UndoCommands.Clear();
			// The loop walks from Current down to 0, so the newest undoable command comes first.
			// With Current 2 the order is 2, 1, 0, and a Current of -1 leaves the list empty.
			for (int i = stack.Current; 0 <= i; --i) {
				var cmd = stack.Commands[i];
				var view = new CommandView(cmd) { Number = i, Title = cmd.Title };
				UndoCommands.Add(view);
			}

			RedoCommands.Clear();
			// The loop walks from the top of the stack down to Current + 1 but inserts each item
			// at the front, so the list ends up in ascending order. With Size 5 and Current 2 it
			// holds 3, 4.
			for (int i = stack.Size - 1; stack.Current < i; --i) {
				var cmd = stack.Commands[i];
				var view = new CommandView(cmd) { Number = i, Title = cmd.Title };
				RedoCommands.Insert(0, view);
			}
		}

		ReactiveCommand<Unit, Unit>? undoSomeCommand;
		public ReactiveCommand<Unit, Unit> UndoSomeCommand => undoSomeCommand ??= ReactiveCommand.Create(
			() => {
				stack.Undo(SelectedUndoCount);
				// The count goes back to 0, so the next undo needs a fresh selection.
				SelectedUndoCount = 0;
			},
			new PropertyBool(this, a => module.EditUndoCanExecute(SelectedUndoCount)).WhenAnyValue(x => x.IsTrue)
		);


		ReactiveCommand<Unit, Unit>? redoSomeCommand;
		public ReactiveCommand<Unit, Unit> RedoSomeCommand => redoSomeCommand ??= ReactiveCommand.Create(
			() => {
				stack.Redo(SelectedRedoCount);
				SelectedRedoCount = 0;
			},
			new PropertyBool(this, a => module.EditRedoCanExecute(SelectedRedoCount)).WhenAnyValue(x => x.IsTrue)
		);
	}

	public class CommandView {
		public CommandView(Drawio.Command cmd) => Command = cmd;

		public Drawio.Command Command { get; }

		public int Number { get; set; }
		public string Title { get; set; }
		public bool IsSelected { get; set; }
	}
}
