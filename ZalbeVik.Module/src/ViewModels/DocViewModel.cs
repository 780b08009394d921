/*
 * Acts as the bindable model of one drawing document. It links an editor (pages, selection and
 * shape operations), a driver (grid and drawing-tool settings), a communicator (device events) and
 * a module-logic object (clipboard, library, locking and debug start). The page list mirrors the
 * editor's pages and follows the editor's add, delete, rename and active-page events. Commands are
 * built lazily on first read and then cached. While a debugger is attached, editing is switched
 * off and the debug buttons' enable and visible states are recomputed from its mode, the
 * communication type and a device-match flag that heartbeats set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ReactiveUI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using IxmeDex.DOM;
using ZalbeVik.Reactive;
using Drawio;
using ZalbeVik.Module.Culture;
using System.Collections.ObjectModel;
using System.Linq;
using ZalbeVik.Module.Debug;
using IxmeDex.DbAccess;
using Newtonsoft.Json;
using ZalbeVik.Module.Models;
using System.Reactive;

namespace ZalbeVik.Module.ViewModels
{
  public class DocViewModel : ViewModel
  {
    /// <summary>
    /// Holds the two grid choices in a fixed order: index 0 is Line and index 1 is Dot.
    /// SelectedGridStyle relies on that order.
    /// </summary>
    public List<GridStyleViewModel> GridStyles { get; }
    private readonly Editor editor;
    private readonly Communicator commDevice;
    private Debuger debuger = null;
    private readonly Driver driver;
    /// <summary>
    /// Supplies the clipboard, library, page-adding, lock and debug-start actions, plus the IsMain,
    /// IsActive and TypeCommunication values that most enable and visible rules read.
    /// </summary>
    private IModuleLogic module;
    /// <summary>
    /// Holds the drawing tool that was active before a debugger was attached, so it can be put back
    /// on the driver when the debugger is removed.
    /// </summary>
    private DrawTool edtDrawTool;

    public GridStyle GridStyle
    {
      get => driver.GridStyle;
      set
      {
        driver.GridStyle = value;
        OnPropertyChanged("GridStyle");
        OnPropertyChanged("SelectedGridStyle");
      }
    }

    /// <summary>
    /// Maps the driver's grid style to an entry of GridStyles. Line gives index 0 and any other
    /// style gives index 1, so a style added later would show as Dot.
    /// </summary>
    public GridStyleViewModel SelectedGridStyle
    {
      get
      {
        if (driver.GridStyle != GridStyle.Line)
          return GridStyles[1];
        return GridStyles[0];
      }
      set
      {
        driver.GridStyle = value.Type;
        OnPropertyChanged("SelectedGridStyle");
      }
    }

    public ObservableCollection<PageViewModel> Pages { get; } = new ObservableCollection<PageViewModel>();

    private PageViewModel selectedPage;
    public PageViewModel SelectedPage
    {
      // While IsResetting reports this property, the getter returns null instead of the stored
      // page. The setter ignores null, so a binding that writes null back leaves the selection as
      // it was.
      get => IsResetting("SelectedPage") ? null : selectedPage;
      set
      {
        if (value != null)
        {
          selectedPage = value;
          // While debugging, the debugger is told before and after the editor's active page
          // changes, so the two calls must stay around the assignment to editor.ActivePage.
          if (IsDebuging)
            debuger.ActivePageChanging();
          editor.ActivePage = selectedPage.Page;
          if (IsDebuging)
            debuger.ActivePageChanged(selectedPage.Page);
          PageText = selectedPage.PageSummary;
          OnPropertyChanged("SelectedPage");
          OnPropertyChanged("PageText");
        }
      }
    }

    //Menu-View
    public bool GridVisible
    {
      get => driver.GridVisible;
      // Each set flips the driver's current setting without reading the value passed in, and does
      // nothing while the module is not active. The same holds for SnapToGrid below.
      set
      {
        if (module.IsActive)
        {
          driver.GridVisible = !driver.GridVisible;
          OnPropertyChanged("GridVisible");
        }
      }
    }

    public bool SnapToGrid
    {
      get => driver.SnapToGrid;
      set
      {
        if (module.IsActive)
        {
          driver.SnapToGrid = !driver.SnapToGrid;
          OnPropertyChanged("SnapToGrid");
        }
      }
    }
    
    private void DoDebugerPaused(object sender, EventArgs e)
    {
      UpdateDebugControlState();
    }

    /// <summary>
    /// Setting a debugger subscribes its OnPaused event, and clearing it unsubscribes the old one.
    /// Then the properties that depend on whether a debugger is present are raised.
    /// </summary>
    public Debuger Debuger
    {
      get => debuger;
      set
      {
        if (debuger != value)
        {
          if (value != null)
            value.OnPaused += DoDebugerPaused;
          else
            debuger.OnPaused -= DoDebugerPaused;
          debuger = value;
          if (debuger != null)
          {
            // On attach, the current tool is saved and the driver is forced to Select. On detach,
            // the saved tool is restored. The tool-button flags are not changed by either step.
            edtDrawTool = driver.DrawTool;
            driver.DrawTool = DrawTool.Select;
          }
          else
          {
            driver.DrawTool = edtDrawTool;
          }
          OnPropertyChanged("IsDebuging");
          OnPropertyChanged("IsEditing");
          OnPropertyChanged("PageRenameEnable");
          OnPropertyChanged("OpenMacroTemplateVisible");
        }
      }
    }

    private bool isSelectChecked = true;

    /// <summary>
    /// All four dependencies are required, and a null one throws ArgumentNullException. The drawing
    /// must already hold at least one page, because Pages[0] is read before any page event can
    /// arrive.
    /// </summary>
    public DocViewModel(IModuleLogic module, Editor editor, Communicator commDevice, Driver driver)
    {
      this.editor = editor ?? throw new ArgumentNullException("editor");
      this.commDevice = commDevice ?? throw new ArgumentNullException("commDevice");
      this.driver = driver ?? throw new ArgumentNullException("driver");
      this.module = module ?? throw new ArgumentNullException("module");

      GridStyles = new System.Collections.Generic.List<GridStyleViewModel>()
      {
        new GridStyleViewModel() { GridName = Strings.StyleGridLine, Type = GridStyle.Line },
        new GridStyleViewModel() { GridName = Strings.StyleGridDot, Type = GridStyle.Dot }
      };

      // Pages are wrapped in the drawing's order. Each insert uses the page's index in the
      // drawing, so inserts 0, 1, 2… simply append here.
      editor.drawing.Pages.ForEach((Page p) => MakePageViewModel(p));
      selectedPage = Pages[0];
      editor.OnPageAdded += PageAdded;
      editor.OnPageDeleted += PageDeleted;
      editor.OnPageRenamed += PageRenamed;
      editor.OnPagePropertiesChanged += OnPagePropertiesChanged;
      // An active-page change coming from the editor only moves the selection through SwitchPage.
      // SwitchPage does not write editor.ActivePage back, which keeps the two from echoing each
      // other.
      editor.OnActivePageChanged += (s, e) => { SwitchPage(e.CurrPage); };
      commDevice.OnCommunicatorEvent += DoCommunicatorEvent;
      commDevice.OnDeviceHeartbeat += DoDeviceHeartbeat;
      commDevice.OnSelectedCommDevShape += DoDebugSelectedShape;
      commDevice.OnDebugerState += DoDebugerStateEvent;
    }

    /// <summary>
    /// Refreshes the summary of the wrapper for the changed page and selects it through the
    /// SelectedPage setter, which also assigns editor.ActivePage. A page with no wrapper is
    /// ignored.
    /// </summary>
    private void OnPagePropertiesChanged(object sender, PageEventArgs e)
    {
      PageViewModel page = Pages.Where(p => p.Page == e.Page).FirstOrDefault();
      if (page != null)
      {
        page.PageSummary = e.Page.Name;
        SelectedPage = page;
      }
    }

    /// <summary>
    /// Executed means the add was done, so a wrapper is made and selected. Otherwise the add was
    /// undone, so the wrapper is removed and the previous page is selected. An undo for a page with
    /// no wrapper throws.
    /// </summary>
    private void PageAdded(object sender, PageEventArgs e)
    {
      if (e.Executed)
      {
        MakePageViewModel(e.Page);
        SwitchPage(e.Page);
      }
      else
      {
        // Removal returns at once after the match. Continuing the foreach over a collection that
        // has just changed would throw.
        foreach (PageViewModel vm in Pages)
          if (vm.Page == e.Page)
          {
            Pages.Remove(vm);
            SwitchPage(e.PrevPage);
            return;
          }
        throw new Exception(Strings.PageErrorAddNotFind);
      }
    }

    /// <summary>
    /// This is the mirror of PageAdded. An executed delete removes the wrapper and selects the
    /// previous page. An undone delete re-creates the wrapper at the page's index in the drawing
    /// and selects it.
    /// </summary>
    private void PageDeleted(object sender, PageEventArgs e)
    {
      if (e.Executed)
      {
        foreach (PageViewModel vm in Pages)
          if (vm.Page == e.Page)
          {
            Pages.Remove(vm);
            SwitchPage(e.PrevPage);
            return;
          }
        throw new Exception(Strings.PageErrorDelNotFind);
      }
      else
      {
        MakePageViewModel(e.Page);
        SwitchPage(e.Page);
      }
    }

    /// <summary>
    /// Sets only the backing field and raises SelectedPage, leaving the editor untouched. It throws
    /// when no wrapper exists for the page, so wrappers must be made before switching to a page.
    /// </summary>
    private void SwitchPage(Page page)
    {
      foreach (PageViewModel vm in Pages)
        if (vm.Page == page)
        {
          selectedPage = vm;
          OnPropertyChanged("SelectedPage");
          return;
        }
      throw new Exception(Strings.PageErrorSwitchNotView);
    }

    public bool PageRenameEnable => debuger == null;

    private void PageRenamed(object sender, PageEventArgs e)
    {
      foreach (PageViewModel vm in Pages)
        if (vm.Page == e.Page)
        {
          vm.PageSummary = e.Page.Name;
          SelectedPage = vm;
          return;
        }
    }

    /// <summary>
    /// Keeps Pages in the drawing's order by inserting at the page's own index. For example, with
    /// drawing pages A, D, B, C and wrappers A, B, C, page D goes in at 1. If the page is missing
    /// from the drawing, IndexOf gives -1 and Insert throws ArgumentOutOfRangeException. It also
    /// throws if the index is past the end of Pages.
    /// </summary>
    private void MakePageViewModel(Page p)
    {
      int ind = editor.drawing.Pages.IndexOf(p);
      Pages.Insert(ind, new PageViewModel() { Page = p, PageSummary =  p.Name});
    }

    /// <summary>
    /// Sends the text last typed into PageText, not the shown summary, to the editor as the new
    /// name of the active page.
    /// </summary>
    public void RenamePage()
    {
      if (SelectedPage != null)
        editor.RenameActivePage(pageText);
      // A refused name leaves the box as typed: the page and its name are shown again.
      PostPropertyChanged("SelectedPage");
      PostPropertyChanged("PageText");
    }

    ReactiveCommand<Unit, Unit> cutCommand;
    /// <summary>
    /// This lazy command pattern repeats below: the action is created once on first read. Its
    /// can-execute observable comes from a PropertyBool wrapping the predicate, watched through its
    /// IsTrue value.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CutCommand
    {
      get
      {
        if (cutCommand == null)
          cutCommand =
            ReactiveCommand.Create(() => { module.EditCut(); },
                                    new PropertyBool(this, (object a) => module.EditCutCanExecute()).WhenAnyValue(x => x.IsTrue));
        return cutCommand;
      }
    }

    ReactiveCommand<Unit, Unit> copyCommand;
    public ReactiveCommand<Unit, Unit> CopyCommand
    {
      get
      {
        if (copyCommand == null)
          copyCommand = ReactiveCommand.Create(() => { module.EditCopy(); },
                                                new PropertyBool(this, (object a) => module.EditCopyCanExecute()).WhenAnyValue(x => x.IsTrue));
        return copyCommand;
      }
    }

    ReactiveCommand<Unit, Unit> pasteCommand;
    public ReactiveCommand<Unit, Unit> PasteCommand
    {
      get
      {
        if (pasteCommand == null)
          pasteCommand = ReactiveCommand.Create(() => { module.EditPaste(); },
                                                new PropertyBool(this, (object a) => module.EditPasteCanExecute()).WhenAnyValue(x => x.IsTrue));
        return pasteCommand;
      }
    }

    ReactiveCommand<Unit, Unit> deleteCommand;
    public ReactiveCommand<Unit, Unit> DeleteCommand
    {
      get
      {
        if (deleteCommand == null)
          deleteCommand = ReactiveCommand.Create(() => { module.EditDelete(); },
                                                new PropertyBool(this, (object a) => module.EditDeleteCanExecute()).WhenAnyValue(x => x.IsTrue));
        return deleteCommand;
      }
    }

    ReactiveCommand<Unit, Unit> toGroupCommand;
    public ReactiveCommand<Unit, Unit> ToGroupCommand
    {
      get
      {
        if (toGroupCommand == null)
          toGroupCommand = ReactiveCommand.Create(() => { editor.GroupSelected(); },
                                                new PropertyBool(this, (object a) => editor.GroupSelectedCanExecute).WhenAnyValue(x => x.IsTrue));
        return toGroupCommand;
      }
    }

    ReactiveCommand<Unit, Unit> unGroupCommand;
    public ReactiveCommand<Unit, Unit> UnGroupCommand
    {
      get
      {
        if (unGroupCommand == null)
          unGroupCommand = ReactiveCommand.Create(() => { editor.UngroupSelected(); },
                                                new PropertyBool(this, (object a) => editor.UngroupSelected_CanExecute).WhenAnyValue(x => x.IsTrue));
        return unGroupCommand;
      }
    }

    ReactiveCommand<Unit, Unit> moveBackCommand;
    /// <summary>
    /// The four z-order commands also require IsEditing, so they turn off while a debugger is
    /// attached. The alignment commands below depend only on the editor.
    /// </summary>
    public ReactiveCommand<Unit, Unit> MoveBackCommand
    {
      get
      {
        if (moveBackCommand == null)
          moveBackCommand = ReactiveCommand.Create(() => { editor.SetOrder(ZOrder.MoveBackward); },
                                                new PropertyBool(this, (object a) => IsEditing && editor.SetOrderCanExecute(ZOrder.MoveBackward)).WhenAnyValue(x => x.IsTrue));
        return moveBackCommand;
      }
    }

    ReactiveCommand<Unit, Unit> moveFrontCommand;
    public ReactiveCommand<Unit, Unit> MoveFrontCommand
    {
      get
      {
        if (moveFrontCommand == null)
          moveFrontCommand = ReactiveCommand.Create(() => { editor.SetOrder(ZOrder.MoveForward); },
                                                new PropertyBool(this, (object a) => IsEditing && editor.SetOrderCanExecute(ZOrder.MoveForward)).WhenAnyValue(x => x.IsTrue));
        return moveFrontCommand;
      }
    }

    ReactiveCommand<Unit, Unit> toBackCommand;
    public ReactiveCommand<Unit, Unit> ToBackCommand
    {
      get
      {
        if (toBackCommand == null)
          toBackCommand = ReactiveCommand.Create(() => { editor.SetOrder(ZOrder.SendBack); },
                                                new PropertyBool(this, (object a) => IsEditing && editor.SetOrderCanExecute(ZOrder.SendBack)).WhenAnyValue(x => x.IsTrue));
        return toBackCommand;
      }
    }

    ReactiveCommand<Unit, Unit> toFrontCommand;
    public ReactiveCommand<Unit, Unit> ToFrontCommand
    {
      get
      {
        if (toFrontCommand == null)
          toFrontCommand = ReactiveCommand.Create(() => { editor.SetOrder(ZOrder.BringToFront); },
                                                new PropertyBool(this, (object a) => IsEditing && editor.SetOrderCanExecute(ZOrder.BringToFront)).WhenAnyValue(x => x.IsTrue));
        return toFrontCommand;
      }
    }

    ReactiveCommand<Unit, Unit> alignBottomCommand;
    /// <summary>
    /// Alignment can-execute is asked of the editor for the same Alignment value that the action
    /// passes, so each button and its guard always agree.
    /// </summary>
    public ReactiveCommand<Unit, Unit> AlignBottomCommand
    {
      get
      {
        if (alignBottomCommand == null)
          alignBottomCommand = ReactiveCommand.Create(() => { editor.SetAlignment(Alignment.Bottom); },
                                                new PropertyBool(this, (object a) => editor.SetAlignmentCanExecute(Alignment.Bottom)).WhenAnyValue(x => x.IsTrue));
        return alignBottomCommand;
      }
    }

    ReactiveCommand<Unit, Unit> alignHorzCommand;
    public ReactiveCommand<Unit, Unit> AlignHorzCommand
    {
      get
      {
        if (alignHorzCommand == null)
          alignHorzCommand = ReactiveCommand.Create(() => { editor.SetAlignment(Alignment.HorizCenter); },
                                                new PropertyBool(this, (object a) => editor.SetAlignmentCanExecute(Alignment.HorizCenter)).WhenAnyValue(x => x.IsTrue));
        return alignHorzCommand;
      }
    }

    ReactiveCommand<Unit, Unit> alignLeftCommand;
    public ReactiveCommand<Unit, Unit> AlignLeftCommand
    {
      get
      {
        if (alignLeftCommand == null)
          alignLeftCommand = ReactiveCommand.Create(() => { editor.SetAlignment(Alignment.Left); },
                                                new PropertyBool(this, (object a) => editor.SetAlignmentCanExecute(Alignment.Left)).WhenAnyValue(x => x.IsTrue));
        return alignLeftCommand;
      }
    }

    ReactiveCommand<Unit, Unit> alignRightCommand;
    public ReactiveCommand<Unit, Unit> AlignRightCommand
    {
      get
      {
        if (alignRightCommand == null)
          alignRightCommand = ReactiveCommand.Create(() => { editor.SetAlignment(Alignment.Right); },
                                                new PropertyBool(this, (object a) => editor.SetAlignmentCanExecute(Alignment.Right)).WhenAnyValue(x => x.IsTrue));
        return alignRightCommand;
      }
    }

    ReactiveCommand<Unit, Unit> alignTopCommand;
    public ReactiveCommand<Unit, Unit> AlignTopCommand
    {
      get
      {
        if (alignTopCommand == null)
          alignTopCommand = ReactiveCommand.Create(() => { editor.SetAlignment(Alignment.Top); },
                                                new PropertyBool(this, (object a) => editor.SetAlignmentCanExecute(Alignment.Top)).WhenAnyValue(x => x.IsTrue));
        return alignTopCommand;
      }
    }

    ReactiveCommand<Unit, Unit> alignVertCommand;
    public ReactiveCommand<Unit, Unit> AlignVertCommand
    {
      get
      {
        if (alignVertCommand == null)
          alignVertCommand = ReactiveCommand.Create(() => { editor.SetAlignment(Alignment.VertCenter); },
                                                new PropertyBool(this, (object a) => editor.SetAlignmentCanExecute(Alignment.VertCenter)).WhenAnyValue(x => x.IsTrue));
        return alignVertCommand;
      }
    }

    ReactiveCommand<Unit, Unit> addPageCommand;
    public ReactiveCommand<Unit, Unit> AddPageCommand
    {
      get
      {
        if (addPageCommand == null)
        {
          // A new page copies the width and height of the first page. Its default name uses the
          // current page count plus one, so with 3 pages the format receives 4.
          addPageCommand = ReactiveCommand.Create(() => 
                                                  { Page page = editor.drawing.Pages[0];
                                                    string pageName = string.Format(Strings.PageDefaultName, editor.drawing.Pages.Count + 1);
                                                    editor.AddPage(page.Width, page.Height, pageName); 
                                                  },
                                                new PropertyBool(this, (object a) => module.EditAddPageCanExecute()).WhenAnyValue(x => x.IsTrue));
        };
        return addPageCommand;
      }
    }

    ReactiveCommand<Unit, Unit> deletePageCommand;
    public ReactiveCommand<Unit, Unit> DeletePageCommand
    {
      get
      {
        if (deletePageCommand == null)
          deletePageCommand = ReactiveCommand.Create(() => { editor.DeletePage(editor.ActivePage); },
                                                new PropertyBool(this, (object a) => editor.DeletePageCanExecute).WhenAnyValue(x => x.IsTrue));
        return deletePageCommand;
      }
    }

    public ReactiveCommand<Unit, Unit> moveToLibCommand;
    public ReactiveCommand<Unit, Unit> MoveToLibCommand
    {
      get
      {
        if (moveToLibCommand == null)
          moveToLibCommand = ReactiveCommand.Create(() => { module.EditMoveToLibrary(); },
                                                new PropertyBool(this, (object a) => module.EditMoveToLibraryCanExecute()).WhenAnyValue(x => x.IsTrue));
        return moveToLibCommand;
      }
    }

    public bool IsEditing => debuger == null;

    public bool IsDebuging => debuger != null;

    /// <summary>
    /// Raises every debug button's enable, visible, checked and tooltip property, so the view
    /// re-reads all of them. It runs on pause, on debugger state changes, on heartbeat matches and
    /// on deactivation.
    /// </summary>
    public void UpdateDebugControlState()
    {
      OnPropertyChanged("StartRealtimeDebugEnable");
      OnPropertyChanged("StartStepTagDebugEnable");
      OnPropertyChanged("StartStepTimeDebugEnable");
      OnPropertyChanged("StartRealtimeDebugVisible");
      OnPropertyChanged("StartStepTimeDebugVisible");
      OnPropertyChanged("StartStepTagDebugVisible");
      OnPropertyChanged("StopDebugVisible");
      OnPropertyChanged("StopDebugEnable");
      OnPropertyChanged("DebugPassToVisible");
      OnPropertyChanged("DebugPassToEnable");
      OnPropertyChanged("DebugStepVisible");
      OnPropertyChanged("DebugStepEnable");
      OnPropertyChanged("DebugSelectorBindEnable");
      OnPropertyChanged("DebugSelectorBindChecked");
      OnPropertyChanged("DebugSelectorBindVisible");
      OnPropertyChanged("DebugStepEnable");
      OnPropertyChanged("DebugPauseToolTip");
      OnPropertyChanged("DebugPauseChecked");
      OnPropertyChanged("DebugPauseEnable");
      OnPropertyChanged("DebugPauseVisible");
    }

    /// <summary>
    /// Becomes true once a heartbeat arrives from a device whose project id matches this document.
    /// It returns to false when the communicator reports Deactivate. Device-based debug enables
    /// require it, while simulator-based ones do not.
    /// </summary>
    private bool allowDebugMode = false;

    private void DoCommunicatorEvent(object sender, CommunicatorEventArgs e)
    {
      if (e.Action == EventCommExsys.Deactivate)
      {
        allowDebugMode = false;
        UpdateDebugControlState();
      }
    }

    /// <summary>
    /// After the first match, later heartbeats are skipped until a Deactivate clears the flag. The
    /// id check compares the document's UniqueId as a string with the communicator's project id.
    /// </summary>
    private void DoDeviceHeartbeat(object sender, EventArgs e)
    {
      if (!allowDebugMode)
        if (editor.Document.UniqueId.ToString().Equals(commDevice.ProjectUniqueID))
        {
          allowDebugMode = true;
          UpdateDebugControlState();
        }
    }

    /// <summary>
    /// Pause and pass-to both depend on what the selected shape's data is, so only those two
    /// enables are refreshed when the selection changes.
    /// </summary>
    private void DoDebugSelectedShape(object sender, SelectedCommDevShapeEventArgs e)
    {
      OnPropertyChanged("DebugPauseEnable");
      OnPropertyChanged("DebugPassToEnable");
    }

    /// <summary>
    /// Also refreshes LockMacroTemplateEnable, because it reads debuger.IsActive.
    /// </summary>
    private void DoDebugerStateEvent(object sender, DebugerStateEventArgs e)
    {
      UpdateDebugControlState();
      OnPropertyChanged("LockMacroTemplateEnable");
    }

    /// <summary>
    /// Start is allowed only in the main module, and only with either a simulator or a device that
    /// has passed the heartbeat match. Several other enables below use the same rule.
    /// </summary>
    public bool StartRealtimeDebugEnable => module.IsMain && (module.TypeCommunication is TypeCommunicationSimulator || (module.TypeCommunication is TypeCommunicationDevice && allowDebugMode));

    /// <summary>
    /// IsEditing is checked first, so Debuger.Mode is read only when a debugger is attached. This
    /// realtime start is hidden only while running Realtime or in Pause.
    /// </summary>
    public bool StartRealtimeDebugVisible => module.IsMain && ( IsEditing || !( Debuger.Mode == DebugerMode.Realtime || Debuger.Mode == DebugerMode.Pause ));

    ReactiveCommand<Unit, Unit> startRealtimeDebugCommand;
    public ReactiveCommand<Unit, Unit> StartRealtimeDebugCommand
    {
      get
      {
        if (startRealtimeDebugCommand == null)
          startRealtimeDebugCommand = ReactiveCommand.Create(() => { module.StartRealtimeDebuging(); });
        return startRealtimeDebugCommand;
      }
    }

    public bool StartStepTimeDebugEnable => module.IsMain && (module.TypeCommunication is TypeCommunicationSimulator || (module.TypeCommunication is TypeCommunicationDevice && allowDebugMode));

    /// <summary>
    /// The step starts stay visible when editing, when the debugger is Off or when it is paused.
    /// This lets a paused realtime run be switched to stepping.
    /// </summary>
    public bool StartStepTimeDebugVisible => module.IsMain && ( IsEditing || Debuger.Mode == DebugerMode.Off || Debuger.Mode == DebugerMode.Pause);

    ReactiveCommand<Unit, Unit> startStepTimeDebugCommand;
    public ReactiveCommand<Unit, Unit> StartStepTimeDebugCommand
    {
      get
      {
        if (startStepTimeDebugCommand == null)
          startStepTimeDebugCommand = ReactiveCommand.Create(() => { module.StartStepTimeDebuging(debugTime); });
        return startStepTimeDebugCommand;
      }
    }

    public uint debugTime;

    public bool StartStepTagDebugEnable => module.IsMain && (module.TypeCommunication is TypeCommunicationSimulator || (module.TypeCommunication is TypeCommunicationDevice && allowDebugMode));

    public bool StartStepTagDebugVisible => module.IsMain && (IsEditing || Debuger.Mode == DebugerMode.Off || Debuger.Mode == DebugerMode.Pause);

    ReactiveCommand<Unit, Unit> startStepTagDebugCommand;
    public ReactiveCommand<Unit, Unit> StartStepTagDebugCommand
    {
      get
      {
        if (startStepTagDebugCommand == null)
          startStepTagDebugCommand = ReactiveCommand.Create(() => { module.StartStepTagDebuging(); });
        return startStepTagDebugCommand;
      }
    }

    /// <summary>
    /// Stop is enabled whenever a debugger is attached in the main module, but it is shown only
    /// when the debugger's mode is not Off.
    /// </summary>
    public bool StopDebugEnable => module.IsMain && IsDebuging;

    public bool StopDebugVisible => module.IsMain && IsDebuging && Debuger.Mode != DebugerMode.Off;

    ReactiveCommand<Unit, Unit> stopDebugCommand;
    public ReactiveCommand<Unit, Unit> StopDebugCommand
    {
      get
      {
        // A Project-type debugger is stopped through the communicator. Any other type is stopped
        // through the module.
        if (stopDebugCommand == null)
          stopDebugCommand = ReactiveCommand.Create(() => { if (Debuger.Type == DebugerType.Project) commDevice.Stop(); else module.StopDebuging(); });
        return stopDebugCommand;
      }
    }

    /// <summary>
    /// Passing to a tag needs a selected shape whose data is a GenericTag. DebugPassToCommand
    /// casts that data without checking it, so it depends on this guard.
    /// </summary>
    public bool DebugPassToEnable
    {
      get
      {
        if (module.IsMain && IsDebuging)
          if (module.TypeCommunication is TypeCommunicationSimulator || (module.TypeCommunication is TypeCommunicationDevice && allowDebugMode))
            if (Debuger.SelectedShape != null)
              return Debuger.SelectedShape.Data is GenericTag;
        return false;
      }
    }

    public bool DebugPassToVisible => module.IsMain && IsDebuging && Debuger.Mode == DebugerMode.StepByTag;

    ReactiveCommand<Unit, Unit> debugPassToCommand;
    public ReactiveCommand<Unit, Unit> DebugPassToCommand
    {
      get
      {
        if (debugPassToCommand == null)
          debugPassToCommand = ReactiveCommand.Create(() => { debuger?.PassTo((Debuger.SelectedShape.Data as GenericTag).ID); });
        return debugPassToCommand;
      }
    }

    /// <summary>
    /// The step enable does not look at IsDebuging. Whether the button can be pressed with no
    /// debugger is left to DebugStepVisible, and the action itself uses debuger?. .
    /// </summary>
    public bool DebugStepEnable => module.IsMain && (module.TypeCommunication is TypeCommunicationSimulator || (module.TypeCommunication is TypeCommunicationDevice && allowDebugMode));

    public bool DebugStepVisible => module.IsMain && IsDebuging && (Debuger.Mode == DebugerMode.StepByTag || Debuger.Mode == DebugerMode.StepByTime);

    ReactiveCommand<Unit, Unit> debugStepCommand;
    public ReactiveCommand<Unit, Unit> DebugStepCommand
    {
      get
      {
        if (debugStepCommand == null)
          debugStepCommand = ReactiveCommand.Create(() => { debuger?.Step(); });
        return debugStepCommand;
      }
    }

    public bool DebugSelectorBindEnable => module.IsMain && (module.TypeCommunication is TypeCommunicationSimulator || (module.TypeCommunication is TypeCommunicationDevice && allowDebugMode));

    public bool DebugSelectorBindVisible => module.IsMain && IsDebuging && Debuger.Mode == DebugerMode.StepByTag;

    /// <summary>
    /// Reads false and ignores writes when no debugger is attached. Otherwise it passes straight
    /// through to the debugger's FollowShape.
    /// </summary>
    public bool DebugSelectorBindChecked
    {
      get => IsDebuging && Debuger.FollowShape;
      set
      {
        if (IsDebuging) 
          Debuger.FollowShape = value;
      }
    }

    /// <summary>
    /// While not paused, the tooltip offers pausing, and while paused it offers resuming.
    /// </summary>
    public string DebugPauseToolTip
    {
      get
      {
        if (!DebugPauseChecked)
          return Strings.DebugingPauseOnTagToolTip;
        return Strings.DebugingPauseOffTagToolTip;
      }
    }

    /// <summary>
    /// Pausing needs the same start rule plus a selected shape whose data is a GenericTag, because
    /// the setter of DebugPauseChecked pauses on that tag's ID.
    /// </summary>
    public bool DebugPauseEnable
    {
      get
      {
        if (module.IsMain)
          if (module.TypeCommunication is TypeCommunicationSimulator || (module.TypeCommunication is TypeCommunicationDevice && allowDebugMode))
            if (IsDebuging && Debuger.SelectedShape != null)
              return Debuger.SelectedShape.Data is GenericTag;
        return false;
      }
    }

    public bool DebugPauseVisible => module.IsMain && IsDebuging && ( Debuger.Mode == DebugerMode.Realtime || Debuger.Mode == DebugerMode.Pause );

    /// <summary>
    /// The setter raises no change notification of its own. The checked state is refreshed through
    /// UpdateDebugControlState, which runs on the debugger's OnPaused and state events.
    /// </summary>
    public bool DebugPauseChecked
    {
      get => IsDebuging && Debuger.Mode == DebugerMode.Pause;
      set
      {
        if (value) //jeste check nastala promena, proveri da li moze pauza selektovani signal
        {
          // A pause request does nothing without a debugger, a selected shape and GenericTag data.
          if (IsDebuging)
            if (Debuger.SelectedShape != null)
              if (Debuger.SelectedShape.Data is GenericTag)
              {
                Debuger.Paused((Debuger.SelectedShape.Data as GenericTag).ID);
              }
        }
        else
        {
          // Unchecking resumes by starting the debugger again in Realtime mode.
          if (IsDebuging)
            Debuger.Start(DebugerMode.Realtime);
        }
      }
    }

    public bool OpenMacroTemplateVisible => true;
    
    /// <summary>
    /// Parses the typed step interval and enables the step-time start button only for a valid
    /// non-zero value.
    /// </summary>
    public string DebugTime
    {
      get => strDebugTime;
      set
      {
        try
        {
          // Convert.ToUInt16 limits the value to 0–65535. For example, "250" gives 250. A
          // non-number throws FormatException, "70000" throws OverflowException, and both are
          // caught. A null string gives 0.
          uint tmpDebugTime = Convert.ToUInt16(value);
          // Zero or a failed parse disables the button but keeps the last valid debugTime.
          // StartStepTimeDebugCommand reads that field.
          if (tmpDebugTime == 0)
            DebugTimeBtnEnable = false;
          else
          {
            DebugTimeBtnEnable = true;
            debugTime = tmpDebugTime;
          }
        }
        catch
        {
          DebugTimeBtnEnable = false;
        }
        // The raw text is stored even when it is invalid, so the box keeps showing what was typed.
        strDebugTime = value;
        OnPropertyChanged("DebugTimeBtnEnable");
        OnPropertyChanged("DebugTime");
      }
    }
    public string strDebugTime;

    public bool DebugTimeBtnEnable { get; set; } = false;

    ReactiveCommand<Unit, Unit> openMacroTemplateCommand;
    public ReactiveCommand<Unit, Unit> OpenMacroTemplateCommand
    {
      get
      {
        if (openMacroTemplateCommand == null)
          openMacroTemplateCommand = ReactiveCommand.Create(() => { module.OpenDocMacroTemplate(); },
                                                new PropertyBool(this, (object a) => module.IsDocMacroSelect).WhenAnyValue(x => x.IsTrue));
        return openMacroTemplateCommand;
      }
    }

    public string LockMacroTemplateToolTip
    {
      get
      {
        if (!LockMacroTemplateChecked)
          return Strings.LockMacroTemplateOffToolTip;
        return Strings.LockMacroTemplateOnToolTip;
      }
    }

    /// <summary>
    /// Locking is available only outside the main module, and only while no debugger is attached or
    /// the attached one is not active.
    /// </summary>
    public bool LockMacroTemplateEnable => !module.IsMain && ( !IsDebuging || ( IsDebuging && !debuger.IsActive) );

    public bool LockMacroTemplateVisible => !module.IsMain;

    public bool LockMacroTemplateChecked
    {
      // The result is the lock state XOR the reset flag, so during a reset the reported value is
      // inverted. For example, locked and resetting gives false, which pushes the view to re-read
      // the state.
      get => module.IsLockPassword() != IsResetting("LockMacroTemplateChecked");
      set
      {
        if (value)
          module.SetLockPassword();
        else
          module.ResetLockPassword();
        // The checked state is posted, not raised at once, after the module has changed the lock.
        // The tooltip is raised immediately.
        PostPropertyChanged("LockMacroTemplateChecked");
        OnPropertyChanged("LockMacroTemplateToolTip");
      }
    }

    private string pageText;
    /// <summary>
    /// The getter always shows the selected page's summary, while the setter only stores the typed
    /// text. The typed name therefore reaches the editor only when RenamePage runs.
    /// </summary>
    public string PageText
    {
      get => IsResetting("PageText") ? null : selectedPage.PageSummary;
      set {
        pageText = value;
      }
    }

    ReactiveCommand<Unit, Unit> takeShapeCommand;
    public ReactiveCommand<Unit, Unit> TakeShapeCommand
    {
      get
      {
        if (takeShapeCommand == null)
          takeShapeCommand = ReactiveCommand.Create(() => { editor.TakeShape(); },
                                                new PropertyBool(this, (object a) => editor.TakeShapeCanExecute).WhenAnyValue(x => x.IsTrue));
        return takeShapeCommand;
      }
    }

    ReactiveCommand<Unit, Unit> pullShapeCommand;
    public ReactiveCommand<Unit, Unit> PullShapeCommand
    {
      get
      {
        if (pullShapeCommand == null)
          pullShapeCommand = ReactiveCommand.Create(() => { editor.PullShape(); },
                                                new PropertyBool(this, (object a) => editor.PullShapeCanExecute).WhenAnyValue(x => x.IsTrue));
        return pullShapeCommand;
      }
    }

    ReactiveCommand<Unit, Unit> selectToolCommand;
    /// <summary>
    /// The tool flags behave like radio buttons. The empty setters stop a two-way binding from
    /// changing them, so only the tool commands move the selection.
    /// </summary>
    public bool IsSelectChecked { get => isSelectChecked; set { } }
    public ReactiveCommand<Unit, Unit> SelectToolCommand
    {
      get
      {
        // Pressing the tool that is already chosen does nothing. Otherwise every flag is cleared,
        // the driver gets the new tool, this flag is set and all six properties are raised. The
        // other tool commands follow the same steps.
        return selectToolCommand ?? (selectToolCommand = ReactiveCommand.Create(() =>
        { if (isSelectChecked) return;
          clearToolSelection(); driver.DrawTool = DrawTool.Select; isSelectChecked = true; UpdateToolSelectonProperties(); }));
      }
    }

    private bool isConnectorChecked;
    public bool IsConnectorChecked { get => isConnectorChecked; set { } }

    ReactiveCommand<Unit, Unit> connectorToolCommand;
    public ReactiveCommand<Unit, Unit> ConnectorToolCommand
    {
      get
      {
        return connectorToolCommand ?? (connectorToolCommand = ReactiveCommand.Create(() =>
        { if (isConnectorChecked) return;
          clearToolSelection();driver.DrawTool = DrawTool.Connector; isConnectorChecked = true; UpdateToolSelectonProperties(); }));
      }
    }

    private bool isRectangleChecked;
    public bool IsRectangleChecked { get => isRectangleChecked; set { } }
    ReactiveCommand<Unit, Unit> rectangleToolCommand;
    public ReactiveCommand<Unit, Unit> RectangleToolCommand
    {
      get
      {
        return rectangleToolCommand ?? (rectangleToolCommand = ReactiveCommand.Create(() =>
        {
          if (isRectangleChecked) return;
          clearToolSelection(); driver.DrawTool = DrawTool.Rectangle; isRectangleChecked = true; UpdateToolSelectonProperties();
        }));
      }
    }

    private bool isCircleChecked;
    public bool IsCircleChecked { get => isCircleChecked; set { } }
    ReactiveCommand<Unit, Unit> circleToolCommand;
    public ReactiveCommand<Unit, Unit> CircleToolCommand
    {
      get
      {
        return circleToolCommand ?? (circleToolCommand = ReactiveCommand.Create(() =>
        {
          if (isCircleChecked) return;
          clearToolSelection(); driver.DrawTool = DrawTool.Ellipse; isCircleChecked = true; UpdateToolSelectonProperties();
        }));
      }
    }

    private bool isLineChecked;
    public bool IsLineChecked { get => isLineChecked; set { } }
    ReactiveCommand<Unit, Unit> lineToolCommand;
    public ReactiveCommand<Unit, Unit> LineToolCommand
    {
      get
      {
        return lineToolCommand ?? (lineToolCommand = ReactiveCommand.Create(() =>
        {
          if (isLineChecked) return;
          clearToolSelection(); driver.DrawTool = DrawTool.Line; isLineChecked = true; UpdateToolSelectonProperties();
        }));
      }
    }

    public bool isTextChecked;
    public bool IsTextChecked { get => isTextChecked; set { } }
    ReactiveCommand<Unit, Unit> textToolCommand;
    public ReactiveCommand<Unit, Unit> TextToolCommand
    {
      get
      {
        return textToolCommand ?? (textToolCommand = ReactiveCommand.Create(() =>
        {
          if (isTextChecked) return;
          clearToolSelection(); driver.DrawTool = DrawTool.Text; isTextChecked = true; UpdateToolSelectonProperties();
        }));
      }
    }

    /// <summary>
    /// Clears all six flags. Every tool command calls it before setting its own flag, so at most
    /// one flag is true.
    /// </summary>
    private void clearToolSelection()
    {
      isSelectChecked = isConnectorChecked = isRectangleChecked = isCircleChecked = isLineChecked = isTextChecked = false;
    }

    /// <summary>
    /// Raises all six flags together, because a switch changes both the newly chosen one and the
    /// one that was cleared.
    /// </summary>
    private void UpdateToolSelectonProperties()
    {
      OnPropertyChanged("IsSelectChecked");
      OnPropertyChanged("IsConnectorChecked");
      OnPropertyChanged("IsRectangleChecked");
      OnPropertyChanged("IsCircleChecked");
      OnPropertyChanged("IsLineChecked");
      OnPropertyChanged("IsTextChecked");
    }
  }
}
