/*
 * Holds undoable editor commands for renaming books and stencils, changing a macro template's
 * label or name, and creating or deleting a macro template, plus their event-argument types, a
 * clipboard holder and small settings types. Each command takes what it needs in its constructor,
 * applies the change in Execute and puts the captured state back in Cancel. The rename and label
 * commands then raise a single handler whose flag is true after Execute and false after Cancel.
 * The create and delete commands raise one handler when the macro objects are added and another
 * when they are removed, whichever method does it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SkiaSharp;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using FontWeight = Avalonia.Media.FontWeight;
using FontStyle = Avalonia.Media.FontStyle;

using Drawio;
using Drawio.Stencils;
using DrawioSELRIREN;

using IxmeDex.DOM;
using IxmeDex.DbAccess;

using ZalbeVik.Module.ViewModels;
using ZalbeVik.Module.Culture;
using IxmeDex.Translator;
using static IxmeDex.DbAccess.TagCommunicationType;
using static IxmeDex.DbAccess.CommunicationPropType;
using static IxmeDex.DbAccess.TagType;

namespace ZalbeVik.Module.Models
{
	#region BOOK AND STENCIL 
	/// <summary>
	/// Carries the affected stencil; Executed is true when the event comes from Execute and false
	/// when it comes from Cancel.
	/// </summary>
	public class CommandStencilEventArgs : EventArgs
	{
		public CommandStencilEventArgs(StencilData stencilData, bool executed)
		{
			CurrentStencilData = stencilData;
			Executed = executed; 
		}
		
		public StencilData CurrentStencilData { get; }
		public bool Executed { get; }
	}
	
	public class CommandDelStencilEventArgs : CommandStencilEventArgs
	{
		/// <summary>
		/// Passes the stencil and flag to the base and keeps the index alongside them.
		/// </summary>
		public CommandDelStencilEventArgs(StencilData stencilData, int index, bool executed) : base(stencilData, executed)
		{
			Index = index;
		}
		
		public int Index { get; }
	}
	
	public class CommandBookEventArgs : EventArgs
	{
		public CommandBookEventArgs(MacroBook macroBook, bool executed)
		{
			CurrentMacroBook = macroBook;
			Executed = executed; 
		}

		public MacroBook CurrentMacroBook { get; }
		public bool Executed { get; }
	}
	
	public class CommandDelBookEventArgs : EventArgs
	{
		public CommandDelBookEventArgs(BookViewModel vmBook, int index, bool executed)
		{
			Index = index;
			CurrentBook = vmBook;
			Executed = executed; 
		}
		
		public int Index { get; }
		public BookViewModel CurrentBook { get; }
		public bool Executed { get; }
	}

	public class CommandRenameBookEventArgs : EventArgs
	{
		/// <summary>
		/// Executed tells the handler whether the rename was just applied (true) or reverted
		/// (false).
		/// </summary>
		public CommandRenameBookEventArgs(BookViewModel vmBook, bool executed)
		{
			CurrentBook = vmBook;
			Executed = executed; 
		}
		
		public int Index { get; }
		public BookViewModel CurrentBook { get; }
		public bool Executed { get; }
	}
	
	/// <summary>
	/// Renames a book by writing its drawing's Name; the previous title is kept so that Cancel can
	/// restore it.
	/// </summary>
	public class RenameBookCommand : Command
	{
		private readonly string cmdTittle;
		protected readonly EventHandler<CommandRenameBookEventArgs> handler;
		private readonly BookViewModel vmBook;
		private readonly string bookNewName;
		private readonly string bookOldName;
		
		public RenameBookCommand(Editor editor, string cmdTittle, BookViewModel vmBook, string bookNewName, EventHandler<CommandRenameBookEventArgs> handler) : base(editor)
		{
			this.vmBook = vmBook ?? throw new ArgumentNullException(nameof(vmBook));
			this.cmdTittle = cmdTittle;
			this.bookNewName = bookNewName;
			// The old name is read from the view model's Title, while Execute and Cancel write
			// Book.drawing.Name, so this must be read before Execute first runs.
			bookOldName = vmBook.Title;
			this.handler = handler;
		}
		
		protected override void Execute()
		{
			vmBook.Book.drawing.Name = bookNewName;
			// The handler runs after the name is written, with the editor as sender, so it sees
			// the new name.
			handler?.Invoke(editor, new CommandRenameBookEventArgs(vmBook, true));
		}
		
		protected override void Cancel()
		{
			vmBook.Book.drawing.Name = bookOldName;
			handler?.Invoke(editor, new CommandRenameBookEventArgs(vmBook, false));
		}
		
		public override string Title { get { return cmdTittle; } }
	}
	
	/// <summary>
	/// Renames a stencil through its page's Name and keeps the title from construction time for
	/// Cancel.
	/// </summary>
	public class RenameStencilCommand : Command
	{
		private readonly string cmdTittle;
		protected readonly EventHandler<CommandStencilEventArgs> handler;
		private readonly StencilData currentStencilData;
		private readonly string stencilNewTitle;
		private readonly string stencilOldTitle;
		
		public RenameStencilCommand(Editor editor, string cmdTittle, StencilData stencilData, string stencilNewTitle, EventHandler<CommandStencilEventArgs> handler) : base(editor)
		{
			currentStencilData = stencilData ?? throw new ArgumentNullException(nameof(stencilData));
			this.cmdTittle = cmdTittle;
			this.stencilNewTitle = stencilNewTitle;
			// Captured once at construction, so repeated undo and redo always move between these
			// same two titles.
			stencilOldTitle = currentStencilData.Title;
			this.handler = handler;
		}
		
		protected override void Execute()
		{
			currentStencilData.Stencil.Page.Name = stencilNewTitle;
			handler?.Invoke(editor, new CommandStencilEventArgs(currentStencilData, true));
		}
		
		protected override void Cancel()
		{
			currentStencilData.Stencil.Page.Name = stencilOldTitle;
			handler?.Invoke(editor, new CommandStencilEventArgs(currentStencilData, false));
		}
		
		public override string Title { get { return cmdTittle; } }
	}
#endregion
	
	#region Commands for macro
	/// <summary>
	/// Changes a macro template's Label; unlike the rename commands, handlers receive the main
	/// module as sender rather than the editor.
	/// </summary>
	public class ChangeLabelMacroTemplCommand : Command
	{
		private readonly Module mainModule;
		private readonly string cmdTittle;
		private readonly TemplMacroTagType macroTagType;
		private readonly string saveLabel;
		private readonly string newLabel;
		protected readonly EventHandler<MacroTypeLabelEventArgs> handler;
		
		public ChangeLabelMacroTemplCommand(Module mainModule, TemplMacroTagType macroTagType, string newLabel, string cmdTittle, EventHandler<MacroTypeLabelEventArgs> handler) : base(mainModule.Editor)
		{
			this.macroTagType = macroTagType ?? throw new ArgumentNullException(nameof(macroTagType));
			this.mainModule = mainModule;
			this.newLabel = newLabel;
			this.cmdTittle = cmdTittle;
			this.handler = handler;
			// The label is saved at construction: with "A" here and newLabel "B", Execute sets "B"
			// and Cancel sets "A", even if the label was changed in between.
			saveLabel = macroTagType.Label;
		}

		public override string Title { get { return cmdTittle; } }
		
		protected override void Execute()
		{
			macroTagType.Label = newLabel;
			handler?.Invoke(mainModule, new MacroTypeLabelEventArgs(macroTagType, true));
		}
		
		protected override void Cancel()
		{
			macroTagType.Label = saveLabel;
			handler?.Invoke(mainModule, new MacroTypeLabelEventArgs(macroTagType, false));
		}
	}
	
	/// <summary>
	/// Same pattern as the label command, applied to the template's Name.
	/// </summary>
	public class ChangeNameMacroTemplCommand : Command
	{
		private readonly Module mainModule;
		private readonly string cmdTittle;
		private readonly TemplMacroTagType macroTagType;
		private readonly string saveName;
		private readonly string newName;
		protected readonly EventHandler<MacroTypeNameEventArgs> handler;
		
		public ChangeNameMacroTemplCommand(Module mainModule, TemplMacroTagType macroTagType, string newName, string cmdTittle, EventHandler<MacroTypeNameEventArgs> handler) : base(mainModule.Editor)
		{
			this.macroTagType = macroTagType ?? throw new ArgumentNullException(nameof(macroTagType));
			this.mainModule = mainModule;
			this.newName = newName;
			this.cmdTittle = cmdTittle;
			this.handler = handler;
			saveName = macroTagType.Name;
		}

		public override string Title { get { return cmdTittle; } }
		
		protected override void Execute()
		{
			macroTagType.Name = newName;
			handler?.Invoke(mainModule, new MacroTypeNameEventArgs(macroTagType, true));
		}
		
		protected override void Cancel()
		{
			macroTagType.Name = saveName;
			handler?.Invoke(mainModule, new MacroTypeNameEventArgs(macroTagType, false));
		}
	}

	/// <summary>
	/// Builds the whole macro template in the constructor and only registers or unregisters it in
	/// Execute and Cancel, so redo re-adds the very same objects.
	/// </summary>
	public class CreateMacroTemplCommand : Command
	{
		protected readonly DatabaseService databaseService;
		private readonly string cmdTittle;
		private readonly TemplMacroTagType macro_type;
		private readonly ListDefaults macro_defs;
		private readonly Module macro_module;
		private readonly LogicChain macro_chain;
		private readonly IxmeDex.DOM.Document macro_document;
		protected readonly EventHandler<MacroDocumentEventArgs> handler_add;
		protected readonly EventHandler<MacroDocumentEventArgs> handler_del;
		
		public CreateMacroTemplCommand(Module mainModule, DatabaseService databaseService, string cmdTittle, EventHandler<MacroDocumentEventArgs> handlerAddMacroDocum, EventHandler<MacroDocumentEventArgs> handlerDelMacroDocum) : base (mainModule.Editor)
		{
			if (mainModule == null) { throw new ArgumentNullException(nameof(mainModule)); }
			this.databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
			this.cmdTittle = cmdTittle;
			handler_add = handlerAddMacroDocum;
			handler_del = handlerDelMacroDocum;

			// The template is built first because the constants, inputs and outputs are each built
			// against it.
			macro_type = databaseService.BuildMacroTemplate();
			macro_defs = new ListDefaults();
			var macro_const = databaseService.BuildMacroTemplateConstants(macro_type);
			// Defaults are generated from the constants, viewed as CustomTemplProperty, and
			// collected into macro_defs so that Cancel can later remove exactly these items.
			databaseService.BuildMacroTemplateDefaults(macro_defs, macro_const.Select(cnst => (CustomTemplProperty)cnst).ToList());
			var macro_inputs = databaseService.BuildMacroTemplateInputs(macro_type);
			var macro_outputs = databaseService.BuildMacroTemplateOutputs(macro_type);

			macro_type.TemplConstants.AddRange(macro_const);
			macro_type.TemplInputs.AddRange(macro_inputs);
			macro_type.TemplOutputs.AddRange(macro_outputs);
			macro_chain = DatabaseService.CreateLogicChain();
			// The new document is named after the template's label and tied to both the template
			// and its fresh logic chain.
			macro_document = mainModule.Editor.Document.NewMacroDocument(macro_type.Label, macro_type, macro_chain);

			// The first page copies the size of the main document's first page, so the main
			// document needs at least one page; its name is PageDefaultName formatted with 1.
			Page newCreatedPage = new Page(macro_document, mainModule.Editor.Document.Pages[0].Width, mainModule.Editor.Document.Pages[0].Height, string.Format(Culture.Strings.PageDefaultName, 1));
			macro_document.Pages.Add(newCreatedPage);

			// The child module shares the main module's storage and takes the main module as its
			// parent.
			macro_module = new Module(mainModule.Storage, macro_document, null, mainModule);
		}

        public override string Title { get { return cmdTittle; } }
		
		protected override void Execute()
		{
			databaseService.Data.Template.TemplTagTypes.Add(macro_type);
			databaseService.Data.Template.Defaults.AddRange(macro_defs);
			databaseService.Data.MacroGroups.Add(macro_chain);

			// CreateMacroTemplDocuments is called before every Add, including on redo, and only
			// then is the document added to MacroTemplDocuments.
			macro_module.MainModule.Editor.Document.CreateMacroTemplDocuments(); 
			macro_module.MainModule.Editor.Document.MacroTemplDocuments.Add(macro_document);

			handler_add?.Invoke(editor, new MacroDocumentEventArgs(macro_type, macro_module));
		}
		
		protected override void Cancel()
		{
			// Removal mirrors Execute: RemoveAll drops every default that is contained in
			// macro_defs, and the template, chain and document are then removed by reference.
			databaseService.Data.Template.Defaults.RemoveAll(a => macro_defs.Contains(a));
			databaseService.Data.Template.TemplTagTypes.Remove(macro_type);
			databaseService.Data.MacroGroups.Remove(macro_chain);

			macro_module.MainModule.Editor.Document.MacroTemplDocuments.Remove(macro_document);
			
			handler_del?.Invoke(editor, new MacroDocumentEventArgs(macro_type, macro_module));
		}
	}
	
	/// <summary>
	/// Finds every object tied to an existing macro template at construction; Execute removes them
	/// and Cancel adds them back.
	/// </summary>
	public class DeleteMacroTemplCommand : Command
	{
		protected readonly DatabaseService databaseService;
		private readonly string cmdTittle;
		private readonly TemplMacroTagType macro_type;
		private readonly List<DefaultItem> macro_defs;
		private readonly Module macro_module;
		private readonly LogicChain macro_chain;
		private readonly IxmeDex.DOM.Document macro_document;
		private readonly Module mainModule;
		protected readonly EventHandler<MacroDocumentEventArgs> handler_add;
		protected readonly EventHandler<MacroDocumentEventArgs> handler_del;
		
		public DeleteMacroTemplCommand(Module mainModule, TemplMacroTagType templMacroTagType, DatabaseService databaseService, string cmdTittle, EventHandler<MacroDocumentEventArgs> handlerAddMacroDocum, EventHandler<MacroDocumentEventArgs> handlerDelMacroDocum) : base (mainModule.Editor)
		{
			this.mainModule = mainModule ?? throw new ArgumentNullException(nameof(databaseService));
			this.databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
			macro_type = templMacroTagType ?? throw new ArgumentNullException(nameof(templMacroTagType));
			this.cmdTittle = cmdTittle;
			handler_add = handlerAddMacroDocum;
			handler_del = handlerDelMacroDocum;

			// Collects every default whose owner is one of this template's constants, matching the
			// set the create command registered.
			macro_defs = databaseService.Data.Template.Defaults.FindAll(a => macro_type.TemplConstants.Contains(a.OwnerTempl));
			// If no chain matches, Find returns null; the document and module lookups then match
			// nothing, so they are null too.
			macro_chain = databaseService.Data.MacroGroups.Find(a => a.MacroTagType.Equals(templMacroTagType));
			macro_document = mainModule.Document.MacroTemplDocuments.Find(a => a.Chain.Equals(macro_chain));
			macro_module = mainModule.ChildModules.Find(a => a.Document.Equals(macro_document));
		}

        public override string Title { get { return cmdTittle; } }
		
		protected override void Execute()
		{
			// Defaults are removed before the template, chain and document, and the delete handler
			// runs last so that it sees the data already gone.
			databaseService.Data.Template.Defaults.RemoveAll(a => macro_defs.Contains(a));
			databaseService.Data.Template.TemplTagTypes.Remove(macro_type);
			databaseService.Data.MacroGroups.Remove(macro_chain);
			mainModule.Editor.Document.MacroTemplDocuments.Remove(macro_document);

			handler_del?.Invoke(editor, new MacroDocumentEventArgs(macro_type, macro_module));
		}
		
		protected override void Cancel()
		{
			// Items are re-added with Add and AddRange, so they go to the end of their lists
			// rather than back to their former positions.
			databaseService.Data.Template.TemplTagTypes.Add(macro_type);
			databaseService.Data.Template.Defaults.AddRange(macro_defs);
			databaseService.Data.MacroGroups.Add(macro_chain);
			mainModule.Editor.Document.MacroTemplDocuments.Add(macro_document);

			handler_add?.Invoke(editor, new MacroDocumentEventArgs(macro_type, macro_module));
		}
	}
	#endregion
	
	/// <summary>
	/// Holds one copied page fragment plus a paste offset that grows with each paste.
	/// </summary>
	public class Clipboard
	{
		private PageFragment frag;
		private int pasteOffset;

		public PageFragment Fragment { get { return frag; } }
		public int Offset { get { return pasteOffset; } }

		/// <summary>
		/// A new fragment resets the offset, so its first paste starts one grid step from the copy.
		/// </summary>
		public void Push(PageFragment frag)
		{
			this.frag = frag;
			this.pasteOffset = 0;
		}

		/// <summary>
		/// The offset grows before the fragment is pulled: with gridStep 10, the first Pull leaves
		/// Offset at 10 and the second at 20. It grows even when no fragment is stored, in which
		/// case null is returned.
		/// </summary>
		public PageFragment Pull(int gridStep)
		{
			pasteOffset += gridStep;
			return frag?.Pull();
		}
		
		/// <summary>
		/// Stores newbe as the current fragment whatever exist holds, and leaves the paste offset
		/// unchanged.
		/// </summary>
		public void Replace(PageFragment exist, PageFragment newbe)
		{
			frag = newbe;
		}
	}
	
	#region Buton exchange setting
	/// <summary>
	/// Empty base type for the exchange mode; its two subclasses differ only in the localized text
	/// returned by ToString.
	/// </summary>
	public class TypeCommunication { }
	public class TypeCommunicationSimulator : TypeCommunication 
	{ public override string ToString()	{ return Strings.SimulatorText; } }
	public class TypeCommunicationDevice : TypeCommunication
	{ public override string ToString()	{ return Strings.DeviceText; } }
	#endregion Buton exchange setting
	
	#region ForcedValues
	/// <summary>
	/// Pairs a device process value with a forcing flag that starts as false.
	/// </summary>
	public class ForcedValue
	{
		public ProcessValue DeviceValue;
		public bool SetForcedFlag = false;
	}
	#endregion ForcedValues
}
