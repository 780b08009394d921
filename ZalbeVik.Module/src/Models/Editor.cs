/*
 * Keeps a schematic drawing and its logic-chain database in step. Most edits build database
 * commands (tags, constants, parameters, associations) together with shape commands and push them
 * as one composite onto the undo stack, so undo and redo move both layers together. Clipboard work
 * runs a pack/unpack cycle: copying replaces tag, connection-point and association data with
 * packed objects, and pasting rebuilds new tags and associations from them in list order. A
 * save-point command, combined with the base flag, decides whether the document counts as
 * modified. Inversion changes made in debug mode are queued until debug mode ends.
 */
using IxmeDex.Core;
using IxmeDex.DbAccess;
using IxmeDex.DOM;
using IxmeDex.Translator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZalbeVik.Module.Culture;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia;
using Avalonia.Layout;
using Drawio;
using Drawio.Shapes;
using Drawio.Commands;
using Drawio.IO.PNG;
using Drawio.Stencils;
using System.Runtime.InteropServices;
using Drawing = Drawio.Drawing;
using Rect = Avalonia.Rect;

namespace ZalbeVik.Module.Models
{
  /// <summary>
  /// Элемент управления для вывода схемы DIADEM
  /// </summary>
  public class Editor : DrawingEditor
  {
    /// <summary>
    /// Созданный документ
    /// </summary>
    private readonly Document document;

    /// <summary>
    /// Последняя комманда отмены
    /// </summary>
    private Command lastSaveCommand;

    /// <summary>
    /// Документ был изменен
    /// </summary>
    private bool isModified = false;

    /// <summary>
    /// Сервис базы данных документа
    /// </summary>
    public readonly DatabaseService DBService;

    /// <summary>
    /// Логическая цепь документа
    /// </summary>
    private readonly LogicChain logicChain;

    /// <summary>
    /// Диалоговый сервис
    /// </summary>
    private readonly IDialogService dialogService;

    /// <summary>
    /// Сервис журнала сообщений
    /// </summary>
    private readonly ILogService logService;

    /// <summary>
    /// Буфер обмена фигурами
    /// </summary>
    private readonly Clipboard clipboard;

    /// <summary>
    /// Событие выбора тега
    /// </summary>
    public event EventHandler<SelectedUnitEventArgs> OnSelectedUnit;

    /// <summary>
    /// Событие выбора свойства
    /// </summary>
    public event EventHandler<SelectedPropertyEventArgs> OnSelectedProperty;

    /// <summary>
    /// Событие выбора ассоциации
    /// </summary>
    public event EventHandler<SelectedAssociationEventArgs> OnSelectedAssociation;

    /// <summary>
    /// Событие добавления макро-документа
    /// </summary>
    public event EventHandler<MacroDocumentEventArgs> OnMacroDocumentAdd;

    /// <summary>
    /// Событие удаления макро-документа
    /// </summary>
    public event EventHandler<MacroDocumentEventArgs> OnMacroDocumentDel;

    /// <summary>
    /// Событие переименования страницы
    /// </summary>
    public event EventHandler<PageEventArgs> OnPageRenamed;

    /// <summary>
    /// Возвращает созданный документ
    /// </summary>
    public Document Document { get => document; }

    /// <summary>
    /// Точка синхронизации тэга Parameter слева
    /// </summary>
    public double ParameterSynchroLeft { get; set; } = 400;

    /// <summary>
    /// Точка синхронизации тэга Parameter сверху
    /// </summary>
    public double ParameterSynchroTop { get; set; } = 150;

    /// <summary>
    /// Точка Force тэга Association слева
    /// </summary>
    public double AssociationForceLeft { get; set; } = 400;

    /// <summary>
    /// Точка Force тэга Association сверху
    /// </summary>
    public double AssociationForceTop { get; set; } = 150;

    /// <summary>
    /// Точка Synchro тэга Association слева
    /// </summary>
    public double AssociationSynchroLeft { get; set; } = 400;

    /// <summary>
    /// Точка Synchro тэга Association сверху
    /// </summary>
    public double AssociationSynchroTop { get; set; } = 150;

    /// <summary>
    /// Синглтон технологии удаления фигур
    /// </summary>
    private readonly ShapeDeleteStrategy deleteStrategy = new ShapeDeleteStrategy();

    /// <summary>
    /// Синглтон технологии копирования фигур
    /// </summary>
    private readonly ShapeCopyStrategy copyStrategy = new ShapeCopyStrategy();

    /// <summary>
    /// Отложенные изменения инверсии коннекторов (применяются после выхода из режима отладки)
    /// </summary>
    private List<DelayedGraphInversion> listGraphInvers = new List<DelayedGraphInversion>();

    /// <summary>
    /// Возвращает модифицирован ли документ
    /// </summary>
    public override bool IsModified
    {
      // The document counts as modified when either this class's flag or the base flag is set;
      // Save clears both, while SetDocumentLockPassword and the library imports set only the base
      // flag.
      get { return isModified || base.IsModified; }
      // The setter does not simply store value; it first checks whether the command stack sits
      // exactly on the save point recorded by Save.
      protected set
      {
        // If the command recorded at save time is no longer among CommandStack.Commands, the save
        // point is forgotten, so it can no longer mark a clean state.
        if (!CommandStack.Commands.Any(a => a == lastSaveCommand))
          lastSaveCommand = null;

        // With a current command, the document is clean exactly when that command was current at
        // save time. Example: after saving at command index 2, undo to index 1 stores value, and
        // redo back to index 2 gives false whatever value is. When everything is undone (Current
        // is -1), a remaining save point means the saved state lies ahead on the stack, so the
        // flag is forced true; with no save point the passed value is kept.
        if (CommandStack.Current > -1)
        {
          if (CommandStack.Commands[CommandStack.Current] == lastSaveCommand)
            isModified = false;
          else
            isModified = value;
        }
        else
          if (lastSaveCommand != null)
          isModified = true;
        else
          isModified = value;

        // Listeners are notified on every set, even when the flag keeps its old value.
        RaiseModified();
      }
    }

    /// <summary>
    /// Возвращает, является ли документ основным (не макро-шаблоном)
    /// </summary>
    public bool IsMainDoc
    {
      // A logic chain without a macro tag type is the document's main chain; any other chain
      // belongs to a macro template, which tightens the read-only, visibility and value checks
      // elsewhere in this class.
      get { return logicChain.MacroTagType == null; }
    }

    /// <summary>
    /// Возвращает диалоговый сервис
    /// </summary>
    public IDialogService DialogService { get => dialogService; }

    /// <summary>
    /// Возвращает сервис журнала сообщений
    /// </summary>
    public ILogService LogService { get => logService; }

    /// <summary>
    /// Создание нового документа. Редактор кликается на пустом месте, у него активен элемент выбора Logic Chain. Создается новый документ
    /// </summary>
    /// <param name="cmdStackCapacity">Количество хранимых комманд буфера отмены действий</param>
    /// <param name="dialogService">Интерфейс диалога</param>
    /// <param name="logService">Интерфейс лога сообщений</param>
    /// <param name="clipboard">Экземпляр буфера обмена фигурами</param>
    public Editor(Document document, int cmdStackCapacity, IDialogService dialogService, ILogService logService, Clipboard clipboard)
      : base(document, cmdStackCapacity)
    {
      // Document, dialog and log services are required and throw on null; the clipboard is stored
      // as given and may be null, which TakeShape tolerates through its null-conditional push.
      this.document = document ?? throw new ArgumentNullException(nameof(document));
      this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
      this.logService = logService ?? throw new ArgumentNullException(nameof(logService));
      // The database service and logic chain are taken from the document once here; later DB calls
      // in this class work on this chain, while the Task and System tag checks read the document's
      // main chain.
      DBService = new DatabaseService(document.Data);
      logicChain = document.Chain;
      // Selecting a message in the log selects, through OnSelectMessage, the shape on the active
      // page whose Data equals the message payload.
      logService.OnSelectMessage += OnSelectMessage;
      // Pen, font and shape policies are replaced after the base constructor has run, so the
      // colour, style and thickness checks below consult these policies.
      Policy.Pen = new PenPolicyLogic();
      Policy.Font = new FontPolicyLogic();
      Policy.Shape = new ShapePolicyLogic();
      this.clipboard = clipboard;
    }

    #region Получить информации о шрифтах (Переопределение [Drawio.DrawingEditor])
    /// <summary>
    /// Возвращает список названий доступных шрифтов
    /// </summary>
    protected override List<string> GetAvailableFontNames() => FontManager.Current.SystemFonts.Select(f => f.Name).OrderBy(f => f).ToList();

    /// <summary>
    /// Получает базовое имя шрифта
    /// </summary>
    public override string GetDefaultFontName()
    {
      // On Windows one fixed font name is preferred and on other platforms a different one; the
      // chosen name is used only if it appears in AvalilableFontNames.
      var fontName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Segoe UI" : "Noto Mono";

      // Otherwise the first available name is used, so at least one font name must be available,
      // because indexing an empty list throws.
      return this.AvalilableFontNames.Any(a => a.Equals(fontName)) ? fontName : this.AvalilableFontNames[0];
    }

    /// <summary>
    /// Получает базовый шрифт
    /// </summary>
    public override Drawio.Media.Font GetDefaultFont()
    {
      // 12-point black text on a transparent background with normal style and weight; the jack
      // font below differs only in its 9-point size.
      return this.drawing.GetFont(this.GetDefaultFontName(), 12.0, Drawio.Media.Colors.Black, Drawio.Media.Colors.Transparent, Drawio.Media.FontStyles.Normal, Drawio.Media.FontWeight.Normal);
    }

    /// <summary>
    /// Получает базовый шрифт для джека
    /// </summary>
    public override Drawio.Media.Font GetDefaultJackFont()
    {
      return this.drawing.GetFont(this.GetDefaultFontName(), 9, Drawio.Media.Colors.Black, Drawio.Media.Colors.Transparent, Drawio.Media.FontStyles.Normal, Drawio.Media.FontWeight.Normal);
    }
    #endregion

    #region Изменение цвета (Переопределение [Drawio.DrawingEditor])
    /// <summary>
    /// Возвращает, может ли быть изменен цвет выделенных фигур
    /// </summary>
    public override bool CanChangePenColor()
    {
      //если выделение отсутствует, то изменения возможны
      if (selected.Count == 0)
        return true;

      //иначе, для выделенных фигур, среди которых есть фигура с типом раскраски:
      return selected.Where(s => Policy.Pen.ColoredShapes(s)).Any();
    }
    #endregion

    #region Изменение стиля (Переопределение [Drawio.DrawingEditor])
    /// <summary>
    /// Возвращает, может ли быть изменен стиль линии выделенных фигур
    /// </summary>
    public override bool CanChangePenStyle()
    {
      //если выделение отсутствует, то изменения возможны
      if (selected.Count == 0)
        return true;

      //иначе, для выделенных фигур:
      return selected.Where(s => Policy.Pen.StyledShapes(s)).ToList().Count == selected.Count;
    }
    #endregion

    #region Изменение толщины (Переопределение [Drawio.DrawingEditor])
    /// <summary>
    /// Возвращает, может ли быть изменена толщина линии выделенных фигур
    /// </summary>
    public override bool CanChangePenThickness()
    {
      //если выделение отсутствует, то изменения возможны
      if (selected.Count == 0)
        return true;

      //иначе, для выделенных фигур, среди которых есть фигура с типом толщины:
      return selected.Where(s => Policy.Pen.ThicknessedShapes(s)).Any();
    }
    #endregion

    /// <summary>
    /// Both jump captions cast the jack's Data to ConnectionPoint, so they need jacks whose Data is
    /// a ConnectionPoint; the tag type label, tag ID and property label fill the format, and only
    /// the format string differs between source and destination.
    /// </summary>
    protected override string GetJumpSourceText(JackShape src) => string.Format(Strings.SourceJmpFormat, (src.Data as ConnectionPoint).Tag.UnitType.Label, (src.Data as ConnectionPoint).Tag.ID, (src.Data as ConnectionPoint).TemplProperty.Label);

    protected override string GetJumpDestinationText(JackShape src) => string.Format(Strings.TargetJmpFormat, (src.Data as ConnectionPoint).Tag.UnitType.Label, (src.Data as ConnectionPoint).Tag.ID, (src.Data as ConnectionPoint).TemplProperty.Label);

    /// <summary>
    /// Обновление надписей на входах назначения в переходе
    /// </summary>
    /// <param name="jmp">Переход</param>
    /// <param name="lstConn">Список коннекторов</param>
    public void UpdateSignsDestJump(JumpDstShape jmp, List<ConnShape> lstConn)
    {
      (jmp.Childs[0] as TextShape).text = jmp.SrcJump.Caption;
      // Captions are cleared first, then one sign is added for each matching connector, built from
      // that connector's destination jack.
      jmp.Captions.Clear();
      // Only connectors whose source jack belongs to this jump destination are taken from lstConn;
      // the predicate casts the source jack to JackShape for every connector in the list, so each
      // must have one.
      foreach (ConnShape item in lstConn.FindAll(a => ((a.srcJack as JackShape).Parent).Equals(jmp)))
        jmp.AddSign(GetJumpDestinationText(item.dstJack));
      // The source jump refreshes its own destination signs only after this destination's captions
      // have been rebuilt.
      jmp.SrcJump.UpdateDestSigns();
    }

    /// <summary>
    /// Сохранение документа
    /// </summary>
    public void Save()
    {
      // The base flag is cleared first, then the current command is recorded as the save point, so
      // the override setter below compares against the new marker; with an empty or fully undone
      // stack the marker is null.
      base.IsModified = false;

      if (CommandStack.Current > -1)
        lastSaveCommand = CommandStack.Commands[CommandStack.Current];
      else
        lastSaveCommand = null;

      // Goes through the override setter, which finds the top command equal to lastSaveCommand (or
      // no command and no marker), clears isModified and raises the modified notification.
      IsModified = false;
    }

    /// <summary>
    /// Выделяет фигуру соответствующую выбранному элементу по данным
    /// </summary>
    /// <param name="data">Выбранный элемент</param>
    private void SelectShapeByData(object data)
    {
      // Null data is ignored; otherwise only the active page is searched and the first shape whose
      // Data equals the object is selected, so items on other pages are not found.
      if (data == null)
        return;

      Shape shape = ActivePage.Shapes.Find(a => a.Data != null && a.Data.Equals(data));

      if (shape != null)
        SelectShape(shape);
    }

    /// <summary>
    /// Обработка события выбора элемента в журнале свойств или журнале глобальных свойств
    /// </summary>
    private void OnSelectMessage(object sender, object e) => SelectShapeByData(e);

    #region Вырезание
    /// <summary>
    /// Вырезает элементы
    /// </summary>
    public override PageFragment Cut()
    {
      // The delete strategy decides first which selected shapes may go; when none are allowed,
      // nothing is copied or deleted and null is returned.
      var deleteList = deleteStrategy.Choice(this, logicChain, Selected.ToList(), false, logService).Where(item => item.allow).Select(item => item.shape).ToList();
      //нечего вырезать
      if (deleteList.Count == 0)
      {
        return null;
      }

      // The copy strategy then picks, from the deletable shapes, what goes into the fragment, so a
      // shape must pass both strategies to be copied, while deletion covers every deletable shape.
      var copyList = copyStrategy.Choice(this, logicChain, deleteList, false, logService).Where(item => item.allow).Select(item => item.shape).ToList();

      // Copying reselects copyList, and the copied shapes' data is then replaced by packed
      // objects, as in Copy.
      var result = DeepCopyFromActivePage(copyList);
      if (result != null)
        PackedDataForDeepList(result.deepList);
      // Shapes are deleted from the highest _index down, the same order Delete uses; is_cut is
      // passed as false here, so the command names use the delete wording.
      deleteList.Sort((Shape s1, Shape s2) => { return -1 * s1._index.CompareTo(s2._index); });
      DeleteShapesCommands(deleteList, false);

      // Returns the packed fragment, or null if CreateCopy gave no PageFragment.
      return result;
    }

    /// <summary>
    /// Возвращает, можно ли вырезать выделение
    /// </summary>
    public override bool CutCanExecute => deleteStrategy.Choice(this, logicChain, Selected.ToList(), true, logService).FindAll(a => a.allow).Any();

    /// <summary>
    /// Создает фрагмент страницы из фигур
    /// </summary>
    /// <param name="shapes">Фигуры</param>
    /// <returns>Фрагмент</returns>
    private PageFragment DeepCopyFromActivePage(List<Shape> shapes)
    {
      // CreateCopy works on the current selection, so the shapes are selected first; the selection
      // stays changed afterwards, and FullCopy clears it with Unselect.
      SelectShapes(shapes.ToArray());
      // A result that is not a PageFragment becomes null through the as cast.
      var frag = CreateCopy() as PageFragment;
      if (frag == null)
        return null;
      return frag;
    }

    #region Пакетирование данных для глубокого списка
    /// <summary>
    /// Пакетирует данные в глубоком списке
    /// </summary>
    /// <param name="deepList">Глубокий список</param>
    private void PackedDataForDeepList(List<Shape> deepList)
    {
      // packed_list collects the packed objects made so far, in list order, so a connection point
      // or association can only be packed if the packed tag it refers to appeared earlier in
      // deepList.
      List<object> packed_list = new List<object>();

      foreach (var obj in deepList)
      {
        // Each tag is wrapped in a new PackedTag bound to this editor's logic chain and recorded,
        // so later jacks and connectors of the same tag can find it.
        if (obj.Data is GenericTag)
        {
          obj.Data = new PackedTag(obj.Data as GenericTag, logicChain);
          packed_list.Add(obj.Data);
        }

        if (obj.Data is ConnectionPoint)
        {
          ConnectionPoint _cp = obj.Data as ConnectionPoint;
          // Jacks for the same tag and template property share one PackedConnectionPoint. Example:
          // two jacks for input In1 of tag T; the first creates the packed point and the second
          // reuses it.
          var has_pkt_cp = packed_list.Find(a => (a is PackedConnectionPoint) &&
          (a as PackedConnectionPoint).Tag.Tag.Equals(_cp.Tag) &&
          (a as PackedConnectionPoint).TemplProperty.Equals(_cp.TemplProperty));

          if (has_pkt_cp == null)
          {

            // A new packed connection point is made only when its tag is already packed; otherwise
            // the jack keeps its live ConnectionPoint.
            var has_pkt_tag = packed_list.Find(a => (a is PackedTag) && (a as PackedTag).Tag.Equals(_cp.Tag));
            if (has_pkt_tag != null)
            {
              obj.Data = new PackedConnectionPoint(has_pkt_tag as PackedTag, _cp.TemplProperty);
              packed_list.Add(obj.Data);
            }

          }
          else
            obj.Data = has_pkt_cp;
        }

        if (obj.Data is Association)
        {
          Association _ass = obj.Data as Association;
          // An association is packed only when both its source and destination tags are packed; a
          // connector leading to a tag outside the copy keeps its live Association. The output,
          // input, preprocessing flags and quality mask are carried into the packed form.
          var has_pkt_src = packed_list.Find(a => (a is PackedTag) && (a as PackedTag).Tag.Equals(_ass.Source));
          var has_pkt_dst = packed_list.Find(a => (a is PackedTag) && (a as PackedTag).Tag.Equals(_ass.Destination));

          if (has_pkt_src != null && has_pkt_dst != null)
          {
            obj.Data = new PackedAssociation(_ass, (has_pkt_src as PackedTag), _ass.SrcOut, (has_pkt_dst as PackedTag), _ass.DstIn, _ass.PrepFlags, _ass.QualityMask);
          }
        }

        if (obj.Data is JmpAssociation)
        {
          // A jump association is packed only when its connection point was already packed by an
          // earlier jack; otherwise it keeps its live JmpAssociation.
          ConnectionPoint _cp = (obj.Data as JmpAssociation).ConnectionPoint;

          var has_pkt_cp = packed_list.Find(a => (a is PackedConnectionPoint) &&
          (a as PackedConnectionPoint).Tag.Tag.Equals(_cp.Tag) &&
          (a as PackedConnectionPoint).TemplProperty.Equals(_cp.TemplProperty));

          if (has_pkt_cp != null)
          {
            obj.Data = new PackedJmpAssociation(has_pkt_cp as PackedConnectionPoint);
          }
        }
      }
    }
    #endregion
    #endregion

    #region Копирование
    /// <summary>
    /// Возвращает, можно ли скопировать выделение
    /// </summary>
    public override bool CopyCanExecute => copyStrategy.Choice(this, logicChain, Selected.ToList(), true, logService).FindAll(a => a.allow).Any();

    /// <summary>
    /// Создает копию выделения
    /// </summary>
    public override PageFragment Copy()
    {
      // Copy applies only the copy strategy to the selection, then copies and packs exactly as Cut
      // does, without deleting anything.
      var copyList = copyStrategy.Choice(this, logicChain, Selected.ToList(), false, logService).Where(item => item.allow).Select(item => item.shape).ToList();

      var frag = DeepCopyFromActivePage(copyList);
      if (frag != null)
        PackedDataForDeepList(frag.deepList);
      return frag;
    }
    #endregion

    #region Полное копирование
    /// <summary>
    /// Сортировка списка полного копирования
    /// </summary>
    /// <param name="deepList">Список объектов для копирования</param>
    private void FullCopySort(List<ShapePage> deepList)
    {
      // Reorders the list in place. Each jump destination comes to sit after its source jump, each
      // jack or text belonging to a jump destination after that destination, and each connector
      // after its jacks' parent shapes when those appear later. A moved item is inserted just
      // after the later shape, and the index is not advanced, so whatever now occupies position i
      // is examined next.
      int i = 0;
      while (i < deepList.Count)
      {
        var s = deepList[i];
        bool moved = false;

        //Find Jack of Jump
        if (s.shape is JumpDstShape)
        {
          for (int j = i + 1; j < deepList.Count; j++)
          {
            var ss = deepList[j];
            if (ss.shape is JumpSrcShape && (ss.shape).Equals((s.shape as JumpDstShape).SrcJump))
            {
              // Insert then Remove: the insert at j + 1 adds a second occurrence after the match,
              // and Remove takes the first occurrence, the one at i. Example: [Dst, Src] becomes
              // [Dst, Src, Dst] and then [Src, Dst].
              deepList.Insert(j + 1, s);
              deepList.Remove(s);
              moved = true;
              break;
            }
          }
        }
        //Find Jack parent Jump Destination
        if (s.shape is JackShape && (s.shape as JackShape).Parent is JumpDstShape)
        {
          for (int j = i + 1; j < deepList.Count; j++)
          {
            if (deepList[j].shape.Equals((s.shape as JackShape).Parent))
            {
              deepList.Insert(j + 1, s);
              deepList.Remove(s);
              moved = true;
              break;
            }
          }
        }
        //Find Text parent Jump Destination
        if (s.shape is TextShape && (s.shape as TextShape).Parent is JumpDstShape)
        {
          for (int j = i + 1; j < deepList.Count; j++)
          {
            if (deepList[j].shape.Equals((s.shape as TextShape).Parent))
            {
              deepList.Insert(j + 1, s);
              deepList.Remove(s);
              moved = true;
              break;
            }
          }
        }
        //Find dest or src Jack of Connector
        if (s.shape is ConnShape)
        {
          var shape_src_jack = (s.shape as ConnShape).srcJack;
          var shape_dst_jack = (s.shape as ConnShape).dstJack;
          for (int j = i + 1; j < deepList.Count; j++)
          {
            var ss = deepList[j];
            // A connector is moved after whichever jack parent is found first; it is checked again
            // at its new place, so if the other parent still lies further on it moves again,
            // ending after both when both are in the list.
            if (ss.shape.Equals((shape_src_jack as JackShape).Parent) || ss.shape.Equals((shape_dst_jack as JackShape).Parent))
            {
              deepList.Insert(j + 1, s);
              deepList.Remove(s);
              moved = true;
              break;
            }
          }
        }
        // i advances only when nothing moved; in the [Src, Dst] example, Src at index 0 is checked
        // next, then Dst at index 1.
        if (!moved)
          i++;
      }
    }
    /// <summary>
    /// Создает полную копию документа
    /// </summary>
    public List<ShapePage> FullCopy()
    {
      // Every page is copied in turn: the page becomes active, its top-level shapes (no parent, no
      // group, not hubs) are selected, filtered by a full-copy strategy and deep-copied, and each
      // copied shape is recorded with its page.
      var deep_list = new List<ShapePage>();
      foreach (Page p in Document.Pages)
      {
        // Setting ActivePage here leaves the last page active after the loop.
        ActivePage = p;
        SelectShapes(p.Shapes.FindAll(a => a.Parent == null && a.Group == null && !(a is HubShape)).ToArray());
        var copyList = new ShapeFullCopyStrategy().Choice(this, logicChain, Selected.ToList(), false, logService).Where(item => item.allow).Select(item => item.shape).ToList();
        var frag = DeepCopyFromActivePage(copyList);
        if (frag != null)
          foreach (var s in frag.deepList)
            deep_list.Add(new ShapePage { shape = s, page = p });
        // Unselect is needed because DeepCopyFromActivePage left the page's shapes selected.
        Unselect();
      }
      (drawing as Document).BindJumpsAfterCopyDocument();
      // Sorting follows the document-wide jump binding call and comes before packing, so
      // PackedDataForDeepList sees the final order; because packing runs once over all pages, a
      // connection point on one page can reuse a tag packed earlier in the list from another page.
      FullCopySort(deep_list);
      var shape_list = deep_list.Select(a => a.shape).ToList();
      PackedDataForDeepList(shape_list);
      // The returned list pairs each copied shape with its source page, and the shapes' Data now
      // holds packed objects.
      return deep_list;
    }
    #endregion

    #region Вставка
    /// <summary>
    /// Вставка фрагмента
    /// </summary>
    /// <param name="frag">Фрагмент вставки</param>
    private bool PasteFragment(PageFragment frag)
    {
      // Validation pass: each packed tag needs a Task tag in the document (unless it is itself
      // labelled Task), a template tag type with the same label, and DBService permission to
      // create it. The first failure stops the pass, and a warning is logged with nothing pushed.
      List<PackedTag> copyTags = new List<PackedTag>();
      bool isError = false;
      foreach (var s in frag.deepList)
      {
        if (s.Data is PackedTag)
        {
          PackedTag sourceTag = s.Data as PackedTag;

          // HasTaskTag reads the document's main chain, so this check depends on the main chain
          // even when a macro template is being edited.
          if (!sourceTag.Label.Equals("Task") && !this.HasTaskTag)
          {
            this.dialogService.ShowMessage(Strings.MessageErrorTaskNotFind, ShowBoxButton.OK, ShowBoxImage.Error);
            isError = true;
            break;
          }

          copyTags.Add(sourceTag);
          // Tag types are matched by label only, between the packed tag's type and this document's
          // template.
          TemplTagType tempTagType = DBService.Data.Template.TemplTagTypes.Find(a => a.Label.Equals(sourceTag.UnitType.Label));
          if (tempTagType == null)
          {
            logService.Error(this, $"{string.Format(Strings.InvalidUntypeError, sourceTag.UnitType.Label)} {string.Format(Strings.TagNotTransferError, sourceTag.UnitType.Label, sourceTag.Tag?.ID)}");
            isError = true;
            break;
          }

          var reasoner = new ReasonFailureMessage();
          // CanCreateTag may fill the reasoner with a message; when the message is empty, the
          // refusal shows only through the final warning.
          if (!this.DBService.CanCreateTag(logicChain, tempTagType, reasoner))
          {
            if (!string.IsNullOrEmpty(reasoner.Message))
              logService.Error(this, reasoner.Message);
            isError = true;
            break;
          }

        }
      }
      if (isError)
      {
        logService.Warning(this, Strings.MessageWarningPasteCancel);
        return false;
      }

      // The packed tags are sorted by PackedTagOrderComrarer and then given consecutive orders
      // after the chain's current maximum. Example: a chain maximum of 7 with three pasted tags
      // gives 8, 9 and 10; an empty chain starts at 1.
      copyTags.Sort(new PackedTagOrderComrarer());

      ushort maxOrder = 0;
      if (logicChain.Tags.Count > 0)
        maxOrder = logicChain.Tags.Max(a => a.Order);

      for (int i = 0; i < copyTags.Count; i++)
        copyTags[i].Order = (ushort)(maxOrder + 1 + i);

      List<Command> commandsList = new List<Command>();
      var taskNumbers = new List<byte>();
      // copyTags is emptied and then refilled in the second pass with each tag once its new
      // database tag exists, so connection points and associations resolve only against tags that
      // came earlier in deepList.
      copyTags.Clear();
      try
      {
        // The shape paste command comes first in the composite, ahead of every database command
        // for its tags.
        commandsList.Add(CreatePasteFragmentCommand(frag));

        foreach (var cp in frag.deepList)
        {
          if (cp.Data is PackedTag)
          {
            var pkt_tag = cp.Data as PackedTag;
            copyTags.Add(pkt_tag);
            // The shape's Data is cleared before the create-tag command is built for it, and the
            // packed tag then receives the new tag, so later packed connection points and
            // associations in the list resolve to it.
            cp.Data = null;
            TemplTagType tempTagType = DBService.Data.Template.TemplTagTypes.Find(a => a.Label.Equals(pkt_tag.UnitType.Label));

            var tagCommand = DatabaseCmdCreator.CreateTag(this, logicChain, string.Empty, cp, tempTagType, pkt_tag.Order, null);
            pkt_tag.Tag = tagCommand.CurrentTag;

            commandsList.Add(tagCommand);

            // Constants, characters and parameters are matched by label against the new tag's
            // template; labels missing from the target template are dropped without a message.
            foreach (var cnst in pkt_tag.Constants)
            {
              var ctempl_cnst = tempTagType.TemplConstants.Find(a => a.Label.Equals(cnst.Label));
              if (ctempl_cnst != null)
              {
                ConstantValue cv;
                // Для системного тэга Task
                if (ctempl_cnst.UnitType.Num == (ushort)TagType.TaskTag && ctempl_cnst.Num == 1)
                {
                  // The tags are created only when the command runs: numbers handed out in this paste count as used.
                  var taskNumber = DBService.NewTaskNumber(logicChain, taskNumbers);
                  taskNumbers.Add((byte)taskNumber);
                  cv = new ConstantValue(taskNumber, ctempl_cnst.ConstantType.ConstantType);
                }
                else
                  cv = new ConstantValue(cnst.StringValue, cnst.ValueType);

                // In a macro template, a constant is copied only when it is not read-only there
                // and its value is valid for the macro template; a refused constant is logged as a
                // warning naming the tag type and the constant.
                if (this.IsMainDoc || (!this.IsMainDoc && !this.DBService.CheckReadOnlyPropertyOnMacroTemplate(ctempl_cnst) && this.DBService.ValidMacroTemplateConstantValue(this.logicChain, cv, ctempl_cnst, this.logService)))
                {
                  commandsList.Add(new CreateConstantCommand(this, this.DBService, this.logicChain, string.Empty, tagCommand.CurrentTag, ctempl_cnst, cv));
                }
                else
                {
                  this.logService.Warning(this, string.Format(Strings.ConstantDeleteWarning, tagCommand.CurrentTag.UnitType.Label, ctempl_cnst.Label));
                }
              }
            }

            foreach (var chrt in pkt_tag.Characters)
            {
              var ctempl_chrt = tempTagType.TemplCharacters.Find(a => a.Label.Equals(chrt.Label));
              if (ctempl_chrt != null)
              {
                // Characters and parameters follow the same read-only rule for macro templates,
                // but they are skipped silently and their values are not validated.
                if (this.IsMainDoc || (!this.IsMainDoc && !this.DBService.CheckReadOnlyPropertyOnMacroTemplate(ctempl_chrt)))
                {
                  commandsList.Add(new CreateCharacterCommand(this, this.DBService, this.logicChain, string.Empty, tagCommand.CurrentTag, ctempl_chrt, chrt.StringValue));
                }
              }
            }

            foreach (var prmt in pkt_tag.Parameters)
            {
              var ctempl_prmt = tempTagType.TemplParams.Find(a => a.Label.Equals(prmt.Label));
              if (ctempl_prmt != null)
              {
                if (this.IsMainDoc || (!this.IsMainDoc && !this.DBService.CheckReadOnlyPropertyOnMacroTemplate(ctempl_prmt)))
                {
                  commandsList.Add(new CreateParameterCommand(this, this.DBService, this.logicChain, string.Empty, tagCommand.CurrentTag, ctempl_prmt, new DataValue(prmt.StringValue, prmt.ValueType)));
                }
              }
            }
          }

          if (cp.Data is PackedConnectionPoint)
          {
            var pkt_cp = cp.Data as PackedConnectionPoint;
            var has_pkt_tag = copyTags.Find(a => a.Equals(pkt_cp.Tag));
            CustomTemplProperty temlp_cp = null;
            // A packed connection point is rebuilt against the new tag: the template input or
            // output is found by label on the tag's type, and Data becomes a live ConnectionPoint
            // only when both the tag and the template entry are found; otherwise the packed object
            // stays.
            if (pkt_cp.EntityKind == EntityKinds.Input)
              temlp_cp = pkt_cp.Tag.Tag.UnitType.TemplInputs.Find(a => a.Label.Equals(pkt_cp.Label));
            if (pkt_cp.EntityKind == EntityKinds.Output)
              temlp_cp = pkt_cp.Tag.Tag.UnitType.TemplOutputs.Find(a => a.Label.Equals(pkt_cp.Label));
            if (has_pkt_tag != null && temlp_cp != null)
            {
              cp.Data = new ConnectionPoint(has_pkt_tag.Tag, temlp_cp);
            }
          }

          if (cp.Data is PackedAssociation)
          {
            var pkt_ass = cp.Data as PackedAssociation;
            var has_pkt_src = copyTags.Find(a => a.Equals(pkt_ass.Source));
            var has_pkt_dst = copyTags.Find(a => a.Equals(pkt_ass.Destination));

            // An association is recreated only when both endpoint tags were processed earlier in
            // this pass and its output and input labels still exist; two further commands then
            // restore its preprocessing flags and quality mask.
            if (has_pkt_src != null && has_pkt_dst != null)
            {
              var src_temp_out = pkt_ass.Source.Tag.UnitType.TemplOutputs.Find(a => a.Label.Equals(pkt_ass.SrcOutLabel));
              var dst_temp_in = pkt_ass.Destination.Tag.UnitType.TemplInputs.Find(a => a.Label.Equals(pkt_ass.DstInLabel));
              if (src_temp_out != null && dst_temp_in != null)
              {
                var associationCommand = DatabaseCmdCreator.CreateAssociation(this, logicChain, string.Empty, has_pkt_src.Tag, src_temp_out, has_pkt_dst.Tag, dst_temp_in);
                cp.Data = associationCommand.CurrentAssociation;
                commandsList.Add(associationCommand);

                commandsList.Add(new ChangePrepFlagsCommand(this, this.DBService, this.logicChain, string.Empty, associationCommand.CurrentAssociation, pkt_ass.PrepFlags));
                commandsList.Add(new ChangeQualityMaskCommand(this, this.DBService, this.logicChain, string.Empty, associationCommand.CurrentAssociation, pkt_ass.QualityMask));
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        // Only ID-generation failures are caught: they are logged and the method returns false
        // with nothing pushed; any other exception propagates.
        if (e is DatabaseGenerationIDExeption)
        {
          this.logService.Error(this, e.Message);
          return false;
        }
        else
          throw e;
      }

      // All commands go into one composite, so a single undo removes the shapes, tags and
      // associations together. Its shapes are selected again once the tags are bound (on redo too).
      var command = new DatabaseCompositeCommand(this, Strings.CmdPasteFragment, frag, (s, e) => { if (e.Executed) SelectShapes(frag.selList.ToArray()); }, commandsList.ToArray());
      this.PushCommand(command);

      return true;
    }

    /// <summary>
    /// Вставляет фрагмент
    /// </summary>
    public override void Paste(PageFragment frag)
    {
      // Paste and AddStencilToPage share PasteFragment; after a successful paste the pasted shapes
      // are selected again here.
      if (PasteFragment(frag))
        SelectShapes(frag.selList.ToArray());
    }

    /// <summary>
    /// Добавляет на страницу фрагмент трафарета
    /// </summary>
    /// <param name="stencil">Трафарет</param>
    /// <param name="frag">Фрагмент трафарета</param>
    protected override void AddStencilToPage(Stencil stencil, PageFragment frag)
    {
      if (PasteFragment(frag))
        SelectShapes(frag.selList.ToArray());
    }
    #endregion

    #region Создание джека
    /// <summary>
    /// Добавляет входной джек для точки соединения
    /// </summary>
    /// <param name="connectionPoint">Точка соединения</param>
    public JackShape AddInput(ConnectionPoint connectionPoint)
      => base.AddInput(connectionPoint.TemplProperty.Label, connectionPoint, 
        string.Format(Strings.CmdAddInputConn, connectionPoint.TemplProperty.Label, connectionPoint.Tag.UnitType.Label, connectionPoint.Tag.ID));
    #endregion

    #region Удаление джека
    /// <summary>
    /// Возвращает, доступен ли элемент меню для добавления входного джека
    /// </summary>
    public bool AddInput_CanExecute()
      => (Selected.Count() == 1) && (!(Selected.First() is JackShape));

    /// <summary>
    /// Добавляет выходной джек для точки соединения
    /// </summary>
    /// <param name="connectionPoint">Точка соединения</param>
    public JackShape AddOutput(ConnectionPoint connectionPoint)
      => base.AddOutput(connectionPoint.TemplProperty.Label, connectionPoint,
        string.Format(Strings.CmdAddOutputConn, connectionPoint.TemplProperty.Label, connectionPoint.Tag.UnitType.Label, connectionPoint.Tag.ID));

    /// <summary>
    /// Возвращает, доступен ли элемент меню для добавления выходного джека
    /// </summary>
    public bool AddOutput_CanExecute() => (Selected.Count() == 1) && (!(Selected.First() is JackShape));

    /// <summary>
    /// Удаляет джеки для точки соединения в том числе и у всех тегов с Макросом
    /// </summary>
    /// <param name="connectionPoint">Точка соединения</param>
    public bool DeleteJackForConnectionPoint(ConnectionPoint connectionPoint)
    {
      // Only the tag's shape on the active page is searched; each child whose Data equals the
      // connection point is deleted with its own command, named for an input or an output. The
      // method returns true in every case, including when no tag shape is found.
      Shape tagShape = this.ActivePage.Shapes.Find(a => a.Data != null && a.Data.Equals(connectionPoint.Tag));
      string cmdName = connectionPoint.PointType == ConnectionPointType.Input ? string.Format(Strings.CmdDelInputConn, connectionPoint.TemplProperty.Label, connectionPoint.Tag.UnitType.Label, connectionPoint.Tag.ID) : string.Format(Strings.CmdDelOutputConn, connectionPoint.TemplProperty.Label, connectionPoint.Tag.UnitType.Label, connectionPoint.Tag.ID);

      if (tagShape != null && tagShape.Childs != null)
      {
        foreach (var t in tagShape.Childs.FindAll(a => a.Data.Equals(connectionPoint)))
          DeleteJack(t as JackShape, cmdName);
      }

      return true;
    }
    #endregion

    #region Соединения
    /// <summary>
    /// Возвращает точку соединения по данным джека
    /// </summary>
    /// <param name="data">Данные джека</param>
    private ConnectionPoint ConnectionPointFromData(object data)
    {
      // Jacks on a jump carry a JmpAssociation rather than a ConnectionPoint; both resolve to a
      // connection point here, and any other data gives null.
      if (data is ConnectionPoint)
        return data as ConnectionPoint;

      if (data is JmpAssociation)
        return (data as JmpAssociation).ConnectionPoint;

      return null;
    }

    /// <summary>
    /// Возвращает, можно ли начать соединение от джека
    /// </summary>
    /// <param name="jack">Джек</param>
    public override bool CanBeginConnect(JackShape jack)
    {
      bool result = false;

      // Jacks whose parent is a source jump can neither begin nor end a connection, and null data
      // gives false; DBService decides the rest.
      if (jack.Data != null && !(jack.Parent is JumpSrcShape))
        result = DBService.CanBeginJackConnect(logicChain, ConnectionPointFromData(jack.Data));

      return result;
    }

    /// <summary>
    /// Возвращает, можно ли соединить два джека
    /// </summary>
    /// <param name="beginJack">Начальный джек</param>
    /// <param name="endJack">Конечный джек</param>
    public override bool CanConnect(JackShape beginJack, JackShape endJack)
    {
      bool result = false;

      if (beginJack.Data != null && endJack.Data != null && !(beginJack.Parent is JumpSrcShape) && !(endJack.Parent is JumpSrcShape))
      {
        var beginPoint = ConnectionPointFromData(beginJack.Data);
        var endPoint = ConnectionPointFromData(endJack.Data);
        // Both sides must resolve to connection points before DBService.CanJackConnect is asked.
        if (beginPoint != null && endPoint != null)
          result = DBService.CanJackConnect(logicChain, beginPoint, endPoint);
      }

      return result;
    }

    /// <summary>
    /// Рисует коннектор между джеками и создает ассоциацию
    /// </summary>
    /// <param name="src">Джек источника</param>
    /// <param name="dst">Джек назначения</param>
    /// <param name="tc">Целевой коннектор</param>
    public override ConnShape DrawConnector(JackShape src, JackShape dst, TargetConnector tc)
    {
      if (src == null || dst == null)
        return null;

      var srcPoint = ConnectionPointFromData(src.Data);
      var dstPoint = ConnectionPointFromData(dst.Data);
      if (srcPoint == null || dstPoint == null)
        return null;

      // Источником всегда является выход
      if (srcPoint.PointType == ConnectionPointType.Input)
      {
        // Swapping puts the input on the destination side, so dragging from an input to an output
        // builds the same association as the reverse drag.
        var temp = dstPoint;
        dstPoint = srcPoint;
        srcPoint = temp;
      }

      List<Command> commandsList = new List<Command>();

      // If the destination input excludes an existing parameter, the user is asked first: No
      // cancels with null, and Yes places a parameter deletion ahead of the association so that
      // both undo together.
      var excluded = GetExcludedProperty(dstPoint.Tag, dstPoint.TemplProperty);
      if (excluded is Parameter)
      {
        var parameter = excluded as Parameter;
        if (dialogService.ShowMessage(string.Format(Strings.MessageWarningDelParameter, dstPoint.TemplProperty.Label, parameter.TemplProperty.Label), ShowBoxButton.YesNo, ShowBoxImage.Warning) == ShowMessageResult.No)
          return null;

        commandsList.Add(DatabaseCmdCreator.DeleteParameter(this, logicChain, string.Empty, parameter, null));
      }

      CreateAssociationCommand associationCommand;
      try
      {
        // The template properties are cast to TemplOutput and TemplInput, which requires that,
        // after the swap, the source is an output and the destination an input.
        associationCommand = DatabaseCmdCreator.CreateAssociation(this, logicChain, string.Empty, srcPoint.Tag, (TemplOutput)srcPoint.TemplProperty, dstPoint.Tag, (TemplInput)dstPoint.TemplProperty, null);
      }
      catch (Exception e)
      {
        if (e is DatabaseGenerationIDExeption)
        {
          this.logService.Error(this, e.Message);
          return null;
        }
        else
          throw e;
      }

      commandsList.Add(associationCommand);

      // The connector command uses the original src and dst jacks, not the swapped points, and its
      // connector's Data is set to the new association before the composite is pushed.
      var connCommand = MakeConnectorCommand(src, dst, GetConnectorType(src, dst), tc);
      connCommand.Connector.Data = associationCommand.CurrentAssociation;
      commandsList.Add(connCommand);

      // Group connection points get the relationship wording and others the connection wording,
      // matching GetConnectorType; the composite's callback OnCreateCmdAssociation selects the
      // connector by its association.
      string format = DBService.IsGroupConnectionPoint(srcPoint) ? Strings.CmdCreateRelationship : Strings.CmdCreateConnection;
      var command = new DatabaseCompositeCommand(this,
        string.Format(format, srcPoint.TemplProperty.Label, srcPoint.Tag.UnitType.Label, srcPoint.Tag.ID, dstPoint.TemplProperty.Label, dstPoint.Tag.UnitType.Label, dstPoint.Tag.ID),
        associationCommand.CurrentAssociation, OnCreateCmdAssociation, commandsList.ToArray());
      this.PushCommand(command);

      return connCommand.Connector;
    }

    /// <summary>
    /// Возвращает тип коннектора между джеками
    /// </summary>
    /// <param name="src">Джек источника</param>
    /// <param name="dst">Джек назначения</param>
    protected override ConnectorType GetConnectorType(JackShape src, JackShape dst)
    {
      // Throws ArgumentNullException when the source jack's data is neither a ConnectionPoint nor
      // a JmpAssociation.
      var srcPoint = ConnectionPointFromData(src.Data);
      if (srcPoint == null)
        throw new ArgumentNullException("src_cp");

      return DBService.IsGroupConnectionPoint(srcPoint) ? ConnectorType.Relationship : ConnectorType.Connection;
    }

    /// <summary>
    /// Изменяет маску качества ассоциации
    /// </summary>
    /// <param name="association">Ассоциация</param>
    /// <param name="qualityMask">Маска качества</param>
    public void ChangeQualityMask(Association association, ushort qualityMask)
    {
      // Both association edits name the command with the association ID and the new value, and use
      // OnUpdatedCmdAccociation, which reselects the connector and applies the inversion bit.
      var command = DatabaseCmdCreator.ChangeQualityMask(this, logicChain, string.Format(Strings.CmdChangeMaskQuality, association.ID, qualityMask), association, qualityMask, OnUpdatedCmdAccociation);
      this.PushCommand(command);
    }

    /// <summary>
    /// Изменяет флаги предобработки ассоциации
    /// </summary>
    /// <param name="association">Ассоциация</param>
    /// <param name="prepFlag">Флаги предобработки</param>
    public void ChangePrepFlags(Association association, byte prepFlag)
    {
      var command = DatabaseCmdCreator.ChangePrepFlags(this, logicChain, string.Format(Strings.CmdChangePrepFlags, association.ID, prepFlag), association, prepFlag, OnUpdatedCmdAccociation);
      this.PushCommand(command);
    }
    #endregion

    #region Группировка
    /// <summary>
    /// Возвращает, можно ли сгруппировать выделенные объекты
    /// </summary>
    public override bool GroupSelectedCanExecute
    {
      get
      {
        // Shapes with any Data cannot be grouped; one such shape in the selection disables
        // grouping.
        var dataShapes = selected.FindAll(a => a.Data != null);
        return base.GroupSelectedCanExecute && dataShapes.Count == 0;
      }
    }
    #endregion

    #region Обработчики комманд
    /// <summary>
    /// Обработка выполнения комманды удаления тэга
    /// </summary>
    private void OnDeleteCmdUnit(object sender, CommandShapeEventArgs e)
    {
      // After the delete runs, listeners get a null tag and clear their view; when it is undone,
      // the restored tag on the command's shape is announced instead.
      if (e.Executed)
      {
        OnSelectedUnit?.Invoke(this, new SelectedUnitEventArgs(null));
        return;
      }
      OnSelectedUnit?.Invoke(this, new SelectedUnitEventArgs((GenericTag)e.CurrentShape.Data));
    }

    /// <summary>
    /// Обработка выполнения комманды удаления ассоциации
    /// </summary>
    private void OnDeleteCmdAssociation(object sender, CommandShapeEventArgs e)
    {
      // Same pattern as OnDeleteCmdUnit, for associations on connector shapes.
      if (e.Executed)
      {
        OnSelectedAssociation?.Invoke(this, new SelectedAssociationEventArgs(null));
        return;
      }
      OnSelectedAssociation?.Invoke(this, new SelectedAssociationEventArgs((Association)e.CurrentShape.Data));
    }

    /// <summary>
    /// Обработка выполнения комманды создания тэга
    /// </summary>
    private void OnCreateCmdUnit(object sender, CommandDatabaseCompositeEventArgs e)
    {
      // The owner shape is selected whether the creation is executed or undone; only on execution
      // is its tag, cast from the shape's Data, announced.
      if (e.Owner is Shape)
        SelectShape(e.Owner as Shape);

      if (e.Executed)
        OnSelectedUnit?.Invoke(this, new SelectedUnitEventArgs((GenericTag)(e.Owner as Shape).Data));
    }

    /// <summary>
    /// Выделяет коннектор ассоциации
    /// </summary>
    /// <param name="association">Ассоциация</param>
    private void DoSelectConnShape(Association association) => SelectShapeByData(association);

    /// <summary>
    /// Обработка выполнения комманды создания ассоциации
    /// </summary>
    private void OnCreateCmdAssociation(object sender, CommandDatabaseCompositeEventArgs e) => DoSelectConnShape((Association)e.Owner);

    /// <summary>
    /// Обработка выполнения комманды изменения ассоциации
    /// </summary>
    private void OnUpdatedCmdAccociation(object sender, CommandAssociationEventArgs e)
    {
      // The association's connector is selected first, because the check that follows reads it
      // from the selection; bit 0 of PrepFlags is the inversion flag. Example: flags 5 give
      // inversion true, and flags 4 give false.
      DoSelectConnShape(e.CurrentAssociation);

      if (Selected.Any() && Selected.First() is ConnShape)
      {
        bool inversion = (e.CurrentAssociation.PrepFlags & 1) != 0;
        // Outside debug mode the connector is updated at once; in debug mode the change is queued
        // with its page and applied when DebugMode is switched off.
        if (!DebugMode)
        {
          SetConnectorInversion(ActivePage, Selected.First() as ConnShape, inversion);
          return;
        }

        listGraphInvers.Add(new DelayedGraphInversion { page = ActivePage, conn = Selected.First() as ConnShape, value = inversion });
      }
    }

    /// <summary>
    /// Обработка выполнения комманды над свойством
    /// </summary>
    private void OnWorkedCmdProperty(object sender, CommandPropertyEventArgs e)
      => OnSelectedProperty?.Invoke(this, new SelectedPropertyEventArgs(e.Tag, e.TemplProperty, e.Property));

    /// <summary>
    /// Обработка выполнения комманды изменения порядка тэга
    /// </summary>
    private void OnChangeOrderCmdUnit(object sender, CommandChangeTagOrderEventArgs e)
    {
      // The tag is re-announced only when exactly one tag shape is selected, so listeners refresh
      // after the order change.
      if (Selected.Count() == 1 && Selected.First().Data is GenericTag)
        OnSelectedUnit?.Invoke(this, new SelectedUnitEventArgs(Selected.First().Data as GenericTag));
    }
    #endregion

    #region Создание тэга
    /// <summary>
    /// Создает тэг для выделенной фигуры
    /// </summary>
    /// <param name="tagType">Тип тэга</param>
    public void CreateUnit(TemplTagType tagType)
    {
      // Any tag other than the Task type needs an existing Task tag in the main chain; otherwise
      // an error dialog is shown and nothing is created.
      if (tagType.Num != (ushort)TagType.TaskTag && !HasTaskTag)
      {
        dialogService.ShowMessage(Strings.MessageErrorTaskNotFind, ShowBoxButton.OK, ShowBoxImage.Error);
        return;
      }

      List<Command> commandsList = new List<Command>();
      DatabaseCompositeCommand command = null;
      try
      {
        // The tag is attached to the first selected shape (CreateUnit_CanExecute requires exactly
        // one). It is created with order 0, followed by default-setting commands for it.
        var shape = Selected.First();
        var tagCommand = DatabaseCmdCreator.CreateTag(this, logicChain, string.Empty, shape, tagType, 0, null);
        commandsList.Add(tagCommand);
        commandsList.AddRange(DatabaseCmdCreator.SetDefaultsForTag(this, logicChain, string.Empty, tagCommand.CurrentTag));

        // Для системного тэга Task
        if (tagType.Num == (ushort)TagType.TaskTag)
        {
          // For a Task tag, the constant numbered 1 receives a fresh task number from DBService; a
          // Task type without such a constant gets none.
          var templConstant = tagType.TemplConstants.Find(a => a.Num == 1);
          if (templConstant != null)
            commandsList.Add(DatabaseCmdCreator.CreateConstant(this, logicChain, string.Empty, tagCommand.CurrentTag, templConstant, new ConstantValue(DBService.NewTaskNumber(logicChain), templConstant.ConstantType.ConstantType), null));
        }

        // The composite's owner is the shape, so OnCreateCmdUnit can select it and announce its
        // tag.
        command = new DatabaseCompositeCommand(this, string.Format(Strings.CmdCreateTag, tagType.Label), shape, OnCreateCmdUnit, commandsList.ToArray());
      }
      catch (Exception e)
      {
        if (e is DatabaseGenerationIDExeption)
        {
          this.logService.Error(this, e.Message);
          return;
        }
        else
          throw e;
      }

      this.PushCommand(command);
    }

    /// <summary>
    /// Возвращает, можно ли создать тэг для выделенной фигуры
    /// </summary>
    /// <param name="tagType">Тип тэга</param>
    /// <param name="setHint">Установка подсказки о причине отказа</param>
    public bool CreateUnit_CanExecute(TemplTagType tagType, SetHint setHint)
    {
      // Checks run in a fixed order and the first failure sets its hint: exactly one shape, no
      // existing data, no rotation, then DBService permission. Success clears the hint with null.
      if (selected.Count() != 1)
      {
        setHint(Strings.ShapeMoreSelectedMessage);
        return false;
      }

      if (selected[0].Data != null)
      {
        setHint(Strings.ShapeHasDataMessage);
        return false;
      }

      if (selected[0].Angle != 0)
      {
        setHint(Strings.ShapeRotatedMessage);
        return false;
      }

      var reasoner = new ReasonFailureMessage();
      if (!DBService.CanCreateTag(logicChain, tagType, reasoner))
      {
        if (!string.IsNullOrEmpty(reasoner.Message))
          setHint(reasoner.Message);
        return false;
      }

      setHint(null);
      return true;
    }
    #endregion

    #region Получение данных тэгов
    /// <summary>
    /// Возвращает доступные типы тэгов, отсортированные по имени
    /// </summary>
    public List<TemplTagType> GetTagTypes()
    {
      // The available types come from DBService for this chain and are sorted by name before being
      // returned.
      var list = DBService.GetAvaibleTagTypes(logicChain, logService);
      list.Sort(new TemplTagTypeNameComparer());
      return list;
    }

    /// <summary>
    /// Возвращает доступные типы макро-тэгов
    /// </summary>
    public List<TemplMacroTagType> GetMacroTagTypes() => DBService.GetAvaibleMacroTagTypes();

    /// <summary>
    /// Возвращает константы тэга
    /// </summary>
    public List<PropertyKeyPair> GetConstants(GenericTag tag) => DBService.GetConstants(logicChain, tag);

    /// <summary>
    /// Возвращает характеристики тэга
    /// </summary>
    public List<PropertyKeyPair> GetCharacters(GenericTag tag) => DBService.GetCharacters(logicChain, tag);

    /// <summary>
    /// Возвращает параметры тэга
    /// </summary>
    public List<PropertyKeyPair> GetParameters(GenericTag tag) => DBService.GetParameters(logicChain, tag);

    /// <summary>
    /// Возвращает входы тэга
    /// </summary>
    public List<ConnectionPoint> GetInputs(GenericTag tag) => DBService.GetInputs(logicChain, tag);

    /// <summary>
    /// Возвращает выходы тэга
    /// </summary>
    public List<ConnectionPoint> GetOutput(GenericTag tag) => DBService.GetOutputs(logicChain, tag);

    /// <summary>
    /// Возвращает, есть ли соединение у точки соединения
    /// </summary>
    /// <param name="cp">Точка соединения</param>
    public bool HasConnection(ConnectionPoint cp)
      => DBService.HasConnection(logicChain, cp) || ActivePage.Shapes.FindAll(a => a is JumpSrcShape && a.Data.Equals(cp)).Any();

    /// <summary>
    /// Возвращает точки соединения, для которых у фигуры тэга есть джеки
    /// </summary>
    /// <param name="tag">Тэг</param>
    public List<ConnectionPoint> GetSelectedConnectionPoints(GenericTag tag)
    {
      var list = new List<ConnectionPoint>();
      // Only jack children of the tag's shape on the active page count, and only when their Data
      // is a ConnectionPoint, so jump associations are left out.
      Shape tagShape = ActivePage.Shapes.Find(a => a.Data != null && a.Data.Equals(tag));

      if (tagShape != null && tagShape.Childs != null)
      {
        foreach (var child in tagShape.Childs)
        {
          if (child is JackShape && child.Data is ConnectionPoint)
            list.Add(child.Data as ConnectionPoint);
        }
      }

      return list;
    }
    #endregion

    #region Удаление
    /// <summary>
    /// Создает и выполняет комманду удаления фигур
    /// </summary>
    /// <param name="shapes">Удаляемые фигуры</param>
    /// <param name="is_cut">Удаление выполняется при вырезании</param>
    private void DeleteShapesCommands(List<Shape> shapes, bool is_cut)
    {
      // An empty list does nothing. The command name depends on the count: a single tag,
      // association or source jump gets a specific name with its labels and IDs, any other single
      // shape a generic name, and several shapes the fragment name.
      if (shapes.Count == 0)
        return;

      string cmdName;
      if (shapes.Count == 1)
      {
        if (shapes[0].Data is GenericTag)
        {
          var tag = shapes[0].Data as GenericTag;
          cmdName = string.Format(is_cut ? Strings.CmdCutTag : Strings.CmdDeleteTag, tag.UnitType.Label, tag.ID);
        }
        else if (shapes[0].Data is Association)
        {
          var association = shapes[0].Data as Association;
          string format = DBService.IsGroupAssociation(association)
            ? (is_cut ? Strings.CmdCutRelationship : Strings.CmdDeleteRelationship)
            : (is_cut ? Strings.CmdCutConnection : Strings.CmdDeleteConnection);
          cmdName = string.Format(format, association.SrcOut.Label, association.Source.UnitType.Label, association.Source.ID, association.DstIn.Label, association.Destination.UnitType.Label, association.Destination.ID);
        }
        else if (shapes[0] is JumpSrcShape)
        {
          var cp = shapes[0].Data as ConnectionPoint;
          cmdName = string.Format(is_cut ? Strings.CmdCutSrcJmp : Strings.CmdDelSrcJmp, string.Format(Strings.SourceJmpFormat, cp.Tag.UnitType.Label, cp.Tag.ID, cp.TemplProperty.Label));
        }
        else
          cmdName = is_cut ? Strings.CmdCutShape : Strings.CmdDelShape;
      }
      else
        cmdName = is_cut ? Strings.CmdCutFragment : Strings.CmdDelFragment;

      List<Command> commandsList = new List<Command>();
      try
      {
        foreach (var item in shapes)
        {
          // Shapes without data need no database command; they are removed by the shape delete
          // command added at the end.
          if (item.Data == null)
            continue;

          if (item.Data is GenericTag)
          {
            var tag = item.Data as GenericTag;
            // A Task tag that DBService will not let go aborts the whole operation: an error is
            // logged and nothing is pushed, even for the other shapes.
            if (tag.UnitType.Num == (ushort)TagType.TaskTag && !DBService.CanDeleteTaskTag(logicChain, tag))
            {
              this.logService.Error(this, Strings.MessageErrorCannotDeleteTask);
              return;
            }
            commandsList.Add(DatabaseCmdCreator.DeleteTag(this, logicChain, is_cut ? Strings.CmdCutTag : Strings.CmdDeleteTag, item, OnDeleteCmdUnit));
          }

          if (item.Data is Association)
          {
            var association = item.Data as Association;
            commandsList.Add(DatabaseCmdCreator.DeleteAssociation(this, logicChain, is_cut ? Strings.CmdCutAssociationNoName : Strings.CmdDelAssociationNoName, item, OnDeleteCmdAssociation));

            // Восстанавливаем параметр, исключаемый входом
            var excluded = GetExcludedTemplProperty(association.Destination, association.DstIn);
            // In the main document, removing a connection restores the parameter its input
            // excluded, using the template default or "0" when none exists, checked by
            // CheckDataValue. Example: deleting the connection into input In, whose template
            // excludes parameter P, gives DeleteAssociation, CreateParameter(P), and finally the
            // shape delete.
            if (IsMainDoc && excluded is TemplParam)
            {
              var defaultItem = Document.Data.Template.Defaults.Find(a => a.OwnerTempl.Equals(excluded));
              var dataValue = DBService.CheckDataValue(defaultItem != null ? defaultItem.Value : "0", logicChain, association.Destination, excluded as TemplParam, null);
              commandsList.Add(DatabaseCmdCreator.CreateParameter(this, logicChain, string.Empty, association.Destination, excluded as TemplParam, dataValue, null));
            }
          }
        }

        // CreateDeleteCommand works on the selection, so the shapes are selected just before it;
        // it goes last, so the database deletions come before the shape removal in the composite.
        SelectShapes(shapes.ToArray());
        commandsList.Add(CreateDeleteCommand());
      }
      catch (Exception e)
      {
        if (e is DatabaseGenerationIDExeption)
        {
          this.logService.Error(this, e.Message);
          return;
        }
        else
          throw e;
      }

      var command = new DatabaseCompositeCommand(this, cmdName, commandsList.ToArray());
      this.PushCommand(command);
    }

    /// <summary>
    /// Удаляет выделенные фигуры
    /// </summary>
    public override void Delete()
    {
      // Same strategy filter as Cut, with the shapes ordered by descending _index before deletion.
      var deleteList = deleteStrategy.Choice(this, logicChain, Selected.ToList(), false, logService).Where(item => item.allow).OrderByDescending(item => item.shape._index).Select(item => item.shape).ToList();
      DeleteShapesCommands(deleteList, false);
    }

    /// <summary>
    /// Возвращает, можно ли удалить выделение
    /// </summary>
    public override bool DeleteCanExecute
      => base.DeleteCanExecute && deleteStrategy.Choice(this, logicChain, Selected.ToList(), true, logService).FindAll(a => a.allow).Any();
    #endregion

    #region Свойства тэга
    /// <summary>
    /// Создает комманды корректировки параметров, зависящих от типа константы
    /// </summary>
    /// <param name="refProperties">Зависимые свойства</param>
    /// <param name="valueType">Новый тип значения</param>
    /// <param name="tag">Тэг</param>
    private List<Command> CreateRefParameterCommands(List<object> refProperties, ValueTypes valueType, GenericTag tag)
    {
      // Only Parameter entries are rebuilt: each gets its current value converted to the new type,
      // or zero of that type if BuildDataValue throws. A null value or a null update command adds
      // nothing.
      var commandsList = new List<Command>();
      foreach (var item in refProperties)
      {
        if (!(item is Parameter))
          continue;

        var parameter = item as Parameter;
        DataValue dataValue;
        try
        {
          dataValue = DBService.BuildDataValue(parameter.Value, valueType, logicChain, tag, parameter.TemplProperty, null);
        }
        catch
        {
          dataValue = new DataValue(0, valueType);
        }

        if (dataValue != null)
        {
          var command = DatabaseCmdCreator.UpdateParameter(this, logicChain, string.Empty, parameter, dataValue, OnWorkedCmdProperty);
          if (command != null)
            commandsList.Add(command);
        }
      }
      return commandsList;
    }

    /// <summary>
    /// Создает свойство тэга
    /// </summary>
    /// <param name="tag">Тэг</param>
    /// <param name="templProperty">Шаблон свойства</param>
    /// <param name="value">Значение</param>
    public void CreateProperty(GenericTag tag, CustomTemplProperty templProperty, object value)
    {
      Command command = null;
      try
      {
        // Each property kind yields one command: characters are created directly, while constants
        // and parameters are created only after their value passes the DBService check, which
        // returns null to reject it.
        if (templProperty.Kind == EntityKinds.Character)
        {
          command = DatabaseCmdCreator.CreateCharacter(this, logicChain, string.Format(Strings.CmdCreateCharacter, templProperty.Label, tag.UnitType.Label, tag.ID, value), tag, (TemplCharacter)templProperty, value, OnWorkedCmdProperty);
        }

        if (templProperty.Kind == EntityKinds.Constant)
        {
          var constantValue = DBService.CheckConstantValue(value, logicChain, tag, templProperty, logService);
          if (constantValue != null)
          {
            var templConstant = (TemplConstant)templProperty;
            // Parameters whose type follows this constant must be corrected too. If the user
            // declines, the tag is re-announced to listeners and nothing is pushed; on Yes, the
            // constant and the corrections go into one composite.
            var refProperties = DBService.GetConstantRefType(logicChain, tag, templConstant);
            // Predefined constants (bool, value type, enum or bit mask, see IsPreDefConstant) use
            // the change wording; other constants use the create wording.
            string cmdName = string.Format(IsPreDefConstant(templConstant) ? Strings.CmdChangeConstant : Strings.CmdCreateConstant, templProperty.Label, tag.UnitType.Label, tag.ID, DBService.PropertyToString(templProperty, constantValue));
            var constantCommand = DatabaseCmdCreator.CreateConstant(this, logicChain, cmdName, tag, templConstant, constantValue, OnWorkedCmdProperty);

            if (refProperties.Count > 0)
            {
              if (DialogService.ShowMessage(Strings.MessageWarningAutoCorrect, ShowBoxButton.YesNo, ShowBoxImage.Warning) != ShowMessageResult.Yes)
              {
                OnSelectedUnit?.Invoke(this, new SelectedUnitEventArgs(tag));
                return;
              }

              var commandsList = new List<Command> { constantCommand };
              // The constant's value is itself read as the new ValueTypes through Convert.ToByte,
              // so it names the type the dependent parameters take.
              commandsList.AddRange(CreateRefParameterCommands(refProperties, (ValueTypes)Convert.ToByte(constantValue), tag));
              command = new DatabaseCompositeCommand(this, cmdName, commandsList.ToArray());
            }
            else
              command = constantCommand;
          }
        }

        if (templProperty.Kind == EntityKinds.Parameter)
        {
          var dataValue = DBService.CheckDataValue(value, logicChain, tag, templProperty, logService);
          if (dataValue != null)
            command = DatabaseCmdCreator.CreateParameter(this, logicChain, string.Format(Strings.CmdCreateParameter, templProperty.Label, tag.UnitType.Label, tag.ID, DBService.PropertyToString(templProperty, dataValue)), tag, (TemplParam)templProperty, dataValue, OnWorkedCmdProperty);
        }
      }
      catch (Exception e)
      {
        if (e is DatabaseGenerationIDExeption)
        {
          this.logService.Error(this, e.Message);
          return;
        }
        else
          throw e;
      }

      if (command != null)
        this.PushCommand(command);
    }

    /// <summary>
    /// Изменяет свойство тэга
    /// </summary>
    /// <param name="templProperty">Шаблон свойства</param>
    /// <param name="property">Свойство</param>
    /// <param name="value">Новое значение</param>
    public void UpdateProperty(CustomTemplProperty templProperty, object property, object value)
    {
      Command command = null;

      // Each kind yields a command only when the value actually changes: characters compare raw
      // values, constants compare the validated value, and parameters also need the same data
      // type, with an error logged when the type differs.
      if (templProperty.Kind == EntityKinds.Character && !(property as Character).Value.Equals(value))
      {
        var character = property as Character;
        command = DatabaseCmdCreator.UpdateCharacter(this, logicChain, string.Format(Strings.CmdChangeCharacter, templProperty.Label, character.Tag.UnitType.Label, character.Tag.ID, value), character, value, OnWorkedCmdProperty);
      }

      if (templProperty.Kind == EntityKinds.Constant)
      {
        var constant = property as Constant;
        var constantValue = DBService.CheckConstantValue(value, logicChain, constant.Tag, templProperty, logService);
        if (constantValue != null && !constant.Value.Equals(constantValue))
        {
          var constantCommand = DatabaseCmdCreator.UpdateConstant(this, logicChain, string.Format(Strings.CmdChangeConstant, templProperty.Label, constant.Tag.UnitType.Label, constant.Tag.ID, DBService.PropertyToString(templProperty, constantValue)), constant, constantValue, OnWorkedCmdProperty);
          var refProperties = DBService.GetConstantRefType(logicChain, constant.Tag, (TemplConstant)templProperty);

          if (refProperties.Count > 0)
          {
            if (DialogService.ShowMessage(Strings.MessageWarningAutoCorrect, ShowBoxButton.YesNo, ShowBoxImage.Warning) != ShowMessageResult.Yes)
            {
              OnSelectedUnit?.Invoke(this, new SelectedUnitEventArgs(constant.Tag));
              return;
            }

            var commandsList = new List<Command> { constantCommand };
            commandsList.AddRange(CreateRefParameterCommands(refProperties, (ValueTypes)Convert.ToByte(constantValue), constant.Tag));
            string cmdName = string.Format(IsPreDefConstant((TemplConstant)templProperty) ? Strings.CmdChangeConstant : Strings.CmdCreateConstant, templProperty.Label, constant.Tag.UnitType.Label, constant.Tag.ID, DBService.PropertyToString(templProperty, constantValue));
            command = new DatabaseCompositeCommand(this, cmdName, commandsList.ToArray());
          }
          else
            command = constantCommand;
        }
      }

      if (templProperty.Kind == EntityKinds.Parameter)
      {
        var parameter = property as Parameter;
        var dataValue = DBService.CheckDataValue(value, logicChain, parameter.Tag, templProperty, logService);
        if (dataValue != null)
        {
          if (parameter.Value.DataType != dataValue.DataType)
            this.logService.Error(this, Strings.ParameterTypeNoMatchError);
          else if (!parameter.Value.Equals(dataValue))
            command = DatabaseCmdCreator.UpdateParameter(this, logicChain, string.Format(Strings.CmdChangeParameter, templProperty.Label, parameter.Tag.UnitType.Label, parameter.Tag.ID, DBService.PropertyToString(templProperty, dataValue)), parameter, dataValue, OnWorkedCmdProperty);
        }
      }

      if (command != null)
        this.PushCommand(command);
    }

    /// <summary>
    /// Удаляет свойство тэга
    /// </summary>
    /// <param name="templProperty">Шаблон свойства</param>
    /// <param name="property">Свойство</param>
    public void DeleteProperty(CustomTemplProperty templProperty, object property)
    {
      Command command = null;

      if (templProperty.Kind == EntityKinds.Character)
      {
        var character = property as Character;
        command = DatabaseCmdCreator.DeleteCharacter(this, logicChain, string.Format(Strings.CmdDelCharacter, templProperty.Label, character.Tag.UnitType.Label, character.Tag.ID), character, OnWorkedCmdProperty);
      }

      // A constant may be deleted only when 0 passes the constant check; dependent parameters are
      // then rebuilt with default(ValueTypes), the enum's zero value. For a predefined constant,
      // the command is named as a change to 0 converted to its type.
      if (templProperty.Kind == EntityKinds.Constant && DBService.CheckConstantValue(0, logicChain, (property as Constant).Tag, templProperty, logService) != null)
      {
        var constant = property as Constant;
        string cmdName;
        if (IsPreDefConstant((TemplConstant)templProperty))
          cmdName = string.Format(Strings.CmdChangeConstant, templProperty.Label, constant.Tag.UnitType.Label, constant.Tag.ID, ConstantValue.ConvertToType(0, (templProperty as TemplConstant).ConstantType.ConstantType));
        else
          cmdName = string.Format(Strings.CmdDelConstant, templProperty.Label, constant.Tag.UnitType.Label, constant.Tag.ID);

        var constantCommand = DatabaseCmdCreator.DeleteConstant(this, logicChain, cmdName, constant, OnWorkedCmdProperty);
        var refProperties = DBService.GetConstantRefType(logicChain, constant.Tag, (TemplConstant)templProperty);

        if (refProperties.Count > 0)
        {
          if (DialogService.ShowMessage(Strings.MessageWarningAutoCorrect, ShowBoxButton.YesNo, ShowBoxImage.Warning) != ShowMessageResult.Yes)
          {
            OnSelectedUnit?.Invoke(this, new SelectedUnitEventArgs(constant.Tag));
            return;
          }

          var commandsList = new List<Command> { constantCommand };
          commandsList.AddRange(CreateRefParameterCommands(refProperties, default(ValueTypes), constant.Tag));
          command = new DatabaseCompositeCommand(this, cmdName, commandsList.ToArray());
        }
        else
          command = constantCommand;
      }

      if (templProperty.Kind == EntityKinds.Parameter)
      {
        var parameter = property as Parameter;
        command = DatabaseCmdCreator.DeleteParameter(this, logicChain, string.Format(Strings.CmdDelParameter, templProperty.Label, parameter.Tag.UnitType.Label, parameter.Tag.ID), parameter, OnWorkedCmdProperty);
      }

      if (command != null)
        this.PushCommand(command);
    }

    /// <summary>
    /// Возвращает перечисление значений свойства
    /// </summary>
    /// <param name="templProperty">Шаблон свойства</param>
    public List<EnumItem> GetEnumForProperty(CustomTemplProperty templProperty) => DBService.GetEnumForProperty(templProperty);

    /// <summary>
    /// Возвращает, отсутствует ли исключающее свойство
    /// </summary>
    public bool CheckExcludedProperty(GenericTag tag, CustomTemplProperty templProperty)
      => DBService.GetExcludedProperty(logicChain, tag, templProperty) == null;

    /// <summary>
    /// Возвращает исключающее свойство
    /// </summary>
    public object GetExcludedProperty(GenericTag tag, CustomTemplProperty templProperty)
      => DBService.GetExcludedProperty(logicChain, tag, templProperty);

    /// <summary>
    /// Возвращает шаблон исключающего свойства
    /// </summary>
    public object GetExcludedTemplProperty(GenericTag tag, CustomTemplProperty templProperty)
      => DBService.GetExcludedTemplProperty(logicChain, tag, templProperty);

    /// <summary>
    /// Возвращает, является ли свойство только для чтения
    /// </summary>
    public bool CheckReadOnlyProperty(CustomTemplProperty templProperty)
      => DBService.CheckReadOnlyProperty(templProperty) || (!IsMainDoc && DBService.CheckReadOnlyPropertyOnMacroTemplate(templProperty));

    /// <summary>
    /// Возвращает, отображается ли ассоциация
    /// </summary>
    public bool CheckVisibleAssociation(Association association)
      => !DBService.IsGroupAssociation(association) && (IsMainDoc || (!IsMainDoc && DBService.CheckVisibleAssociationOnMacroTemplate(association)));

    /// <summary>
    /// Возвращает, имеет ли константа предопределенное значение
    /// </summary>
    public bool IsPreDefConstant(TemplConstant templConstant)
    {
      // Bool and value-type constants are predefined by their type; others count as predefined
      // when their view control offers an enum or a bit mask. Without a view control the answer is
      // false.
      if (templConstant.ConstantType is TemplBoolConst || templConstant.ConstantType is TemplValueTypeConst)
        return true;

      var viewCtrl = DBService.GetPropertyViewCtrl(templConstant);
      if (viewCtrl != null)
      {
        if (viewCtrl.HasEnum() != null)
          return true;
        if (viewCtrl.HasBitMask() != null)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Возвращает, отображается ли константа в шестнадцатеричном виде
    /// </summary>
    public bool IsHexViewConstant(TemplConstant templConstant)
    {
      var viewCtrl = DBService.GetPropertyViewCtrl(templConstant);
      // Hex display needs a view control with a hex item; no view control means false.
      return viewCtrl != null && viewCtrl.HasHexConstCtrlItem() != null;
    }
    #endregion

    #region Удаление связей фигур
    /// <summary>
    /// Удаляет связи фигуры с родителем, детьми, джеками и переходами
    /// </summary>
    /// <param name="shape">Фигура</param>
    /// <param name="removeHub">Удаление разветвляющей точки из списка фигур</param>
    private void DeleteShapePersonalLinks(Shape shape, Action<HubShape> removeHub)
    {
      // The shape is detached from its parent and its children and, for a group, from its items,
      // so it no longer links to the rest of the drawing.
      shape.Parent?.Childs.Remove(shape);
      shape.Childs?.Clear();

      if (shape is GroupShape)
        (shape as GroupShape).items.Clear();

      if (shape is ConnShape)
      {
        ConnShape connShape = shape as ConnShape;

        //проверяем, используется ли ещё какими-то линиями разветвляющая точка
        if (connShape.srcJack.Conns.Count > 1)
        {
          // When the source jack feeds more than one connector, a hub is involved: it is taken
          // from this connector, or, if this connector has none, from the connector at index 1,
          // whose hub link is then cleared. The hub is removed from the jack and passed to
          // removeHub so the caller's list drops it too.
          HubShape connShapeHub = null;
          // разветвляющая точка по данной линии
          if (connShape.Hub != null)
            connShapeHub = connShape.Hub;
          else
          {
            // разветвляющая точка по другой линии
            connShapeHub = connShape.srcJack.Conns[1].Hub;
            connShape.srcJack.Conns[1].Hub = null;
          }

          if (connShapeHub != null)
          {
            connShape.srcJack.RemoveHub(connShapeHub);
            removeHub(connShapeHub);
          }
        }

        // The connector is removed from both jacks and its jack links are nulled, so dstJack must
        // still be set when this runs.
        connShape.srcJack.RemoveConnector(connShape);
        connShape.srcJack = null;
        connShape.dstJack.RemoveConnector(connShape);
        connShape.dstJack = null;
      }

      if (shape is JumpDstShape)
      {
        JumpDstShape jmp = shape as JumpDstShape;
        // A destination jump leaves its source's DestJumps list, and a source jump forgets all its
        // destinations.
        jmp.SrcJump.DestJumps.Remove(jmp);
      }

      if (shape is JumpSrcShape)
        (shape as JumpSrcShape).DestJumps?.Clear();
    }

    /// <summary>
    /// Удаляет все фигуры кроме обьекта/свойства соединения из основного списка фигур и у фигур-родителей
    /// </summary>
    /// <param name="shape">Фигура</param>
    /// <param name="local_shapes">Список страница фигура</param>
    public void DeleteShapeLinks(Shape shape, List<ShapePage> local_shapes)
    {
      // Nested groups are handled depth-first, and each group item is removed from local_shapes;
      // the group's own links go last through DeleteShapePersonalLinks, whose hub callback removes
      // a dropped hub from the same list. This overload matches entries by their shape field.
      if (shape is GroupShape)
      {
        foreach (var item in ((GroupShape)shape).items)
        {
          if (item is GroupShape)
            DeleteShapeLinks(item, local_shapes);

          local_shapes.RemoveAll(a => a.shape.Equals(item));
        }
      }
      DeleteShapePersonalLinks(shape, hub => local_shapes.RemoveAll(a => a.shape.Equals(hub)));
    }

    /// <summary>
    /// Удаляет все фигуры кроме обьекта/свойства соединения из основного списка фигур и у фигур-родителей
    /// </summary>
    /// <param name="shape">Фигура</param>
    /// <param name="local_shapes">Список страница фигура</param>
    public void DeleteShapeLinks(Shape shape, List<Shape> local_shapes)
    {
      // Same steps as the ShapePage overload, removing items and hubs from a plain list of shapes.
      if (shape is GroupShape)
      {
        foreach (var item in ((GroupShape)shape).items)
        {
          if (item is GroupShape)
            DeleteShapeLinks(item, local_shapes);

          local_shapes.Remove(item);
        }
      }
      DeleteShapePersonalLinks(shape, hub => local_shapes.Remove(hub));
    }
    #endregion

    #region Создание коннектора
    /// <summary>
    /// Вызывается после создания коннектора, чтобы создать ассоциацию
    /// </summary>
    /// <param name="connector">Созданный коннектор</param>
    protected override void ConnectorCreated(ConnShape connector)
    {
      // A connector that ends on a jack of a source jump gets a JmpAssociation holding the source
      // jack's ConnectionPoint, which ConnectionPointFromData and packing read later.
      if ((connector.dstJack as JackShape).Parent is JumpSrcShape)
      {
        connector.Data = new JmpAssociation()
        {
          ConnectionPoint = (connector.srcJack as JackShape).Data as ConnectionPoint
        };
      }
    }
    #endregion

    #region Удаление страницы
    /// <summary>
    /// Возвращает, можно ли удалить активную страницу
    /// </summary>
    public override bool DeletePageCanExecute
      => !this.ActivePage.Shapes.Any(a => a.Data != null) && base.DeletePageCanExecute;
    #endregion

    #region Получение свойств библиотеки
    /// <summary>
    /// Возвращает книги библиотеки документа
    /// </summary>
    public List<Book> GetLibraryBooks() => Document.Library.books;
    #endregion

    #region Экспорт документа
    /// <summary>
    /// Экспортирует документ
    /// </summary>
    /// <param name="newDBService">Новая ссылка на базу данных</param>
    /// <param name="logConvert">Сервис лога экспортера</param>
    /// <returns>Путь к файлу экспорта</returns>
    public string ExportDocument(DatabaseService newDBService, ILogService logConvert)
    {
      // The exported document keeps the grid step, author and comment, but its data and main chain
      // come from the new database service; Converter fills it from this document and returns the
      // export path.
      var new_doc = new Document(this.Document.GridStep, newDBService.Data, newDBService.Data.MainChain)
      {
        Author = this.Document.Author,
        Comment = this.Document.Comment
      };
      var converter = new Converter(this.Document, new_doc, dialogService, logConvert);

      return converter.ExportDocument();
    }
    #endregion

    #region Библиотеки
    /// <summary>
    /// Импортирует все книги из библиотеки
    /// </summary>
    /// <param name="srcDocument">Источник (документ с библиотекой)</param>
    public async Task ImportLibrary(Document srcDocument)
    {
      var converter = new Converter(srcDocument, this.Document, dialogService, logService);
      // Adding the event to the converter's event copies the current subscriber list of
      // OnMacroDocumentDel, so handlers that subscribe to this editor later are not called by this
      // converter; with no subscribers, nothing is added.
      converter.OnMacroDocumentDel += OnMacroDocumentDel;
      await converter.ImportLibrary();
      // The base flag is set once the import finishes, whatever it did, so the document counts as
      // modified.
      base.IsModified = true;
    }

    /// <summary>
    /// Возвращает список имен доступных для импорта книг библиотеки
    /// </summary>
    /// <param name="srcDocument">Источник (документ с библиотекой)</param>
    /// <returns>Список книг</returns>
    public List<Book> GetBooksImportLibrary(Document srcDocument)
    {
      // A temporary converter lists the source document's books without importing anything.
      return new Converter(srcDocument, this.Document, dialogService, logService).GetBooksLibrary();
    }

    /// <summary>
    /// Импортирует выбранную книгу библиотеки
    /// </summary>
    /// <param name="srcDocument">Источник (документ с библиотекой)</param>
    /// <param name="book">Книга библиотеки</param>
    public async Task ImportBookLibrary(Document srcDocument, Book book)
    {
      var converter = new Converter(srcDocument, this.Document, dialogService, logService);
      converter.OnMacroDocumentDel += OnMacroDocumentDel;
      // The import is awaited, so the clash dialog it may open keeps the UI thread. A failed
      // import leaves the modified flag as it was.
      base.IsModified |= await converter.ImportBook(book);
    }
    #endregion

    #region Переименовывание страницы
    /// <summary>
    /// Переименовывает активную страницу
    /// </summary>
    /// <param name="new_tittle"></param>
    public void RenameActivePage(string new_tittle)
    {
      // Whitespace-only names are rejected. A name equal to an existing page name, compared
      // exactly and untrimmed, is rejected too, and the untrimmed string is what the rename
      // command receives.
      if (string.IsNullOrEmpty(new_tittle.Trim()))
      {
        logService.Error(this, Strings.RenamePageEmptyError);
        return;
      }
      if (document.Pages.Any(a => a.Name.Equals(new_tittle)))
      {
        logService.Error(this, string.Format(Strings.RemanePageDoubleError, new_tittle));
        return;
      }
      CommandStack.Push(new RenamePageCommand(this, ActivePage, new_tittle, OnPageRenamed));
    }
    #endregion

    #region Режим отладки
    /// <summary>
    /// Документ схемы имеет тэг, содержащий свойство var_name=SYSTEM
    /// </summary>
    public bool HasSystemTag
    {
      get
      {
        // Both checks read the main chain of the document's data, not logicChain, so an editor on
        // a macro template reports the main document's tags.
        return DBService.HasSystemTag(document.Data.MainChain);
      }
    }

    /// <summary>
    /// Документ схемы имеет тэг, содержащий свойство var_name=Task
    /// </summary>
    public bool HasTaskTag
    {
      get
      {
        return DBService.HasTaskTag(document.Data.MainChain);
      }
    }

    /// <summary>
    /// Переключатель режима отладки
    /// </summary>
    private bool debugMode = false;

    /// <summary>
    /// Возвращает или устанавливает статус режима отладки
    /// </summary>
    public bool DebugMode
    {
      get { return debugMode; }
      set
      {
        // Entering debug mode clears the pages' selection state.
        if (value)
          PageStatesClearSelected();

        // Leaving debug mode (true to false) applies the queued connector inversions in queue
        // order, each on its recorded page, and empties the queue; setting false while already off
        // applies nothing.
        if (debugMode && !value && listGraphInvers.Count > 0)
        {
          foreach (var item in listGraphInvers)
            SetConnectorInversion(item.page, item.conn, item.value);
          listGraphInvers.Clear();
        }

        debugMode = value;
      }
    }
    #endregion
    /// <summary>
    /// Creating or deleting a macro template goes straight onto CommandStack with the editor's add
    /// and delete event subscribers as they stand at call time; any exception is logged instead of
    /// thrown.
    /// </summary>
    public void CreateMacroDocument(Module mainModule)
    {
      try
      {
        var command = MacroTemplCmdCreator.CreateMacroTempl(mainModule, this.DBService, Strings.CmdCreateMacroTemplate, OnMacroDocumentAdd, OnMacroDocumentDel);
        CommandStack.Push(command);
      }
      catch (Exception e)
      {
        this.logService.Error(this, e.Message);
      }
    }

    /// <summary>
    /// Same handling as CreateMacroDocument; the command name includes the template's label.
    /// </summary>
    public void DeleteMacroDocument(Module mainModule, TemplMacroTagType templMacroTagType)
    {
      try
      {
        var command = MacroTemplCmdCreator.DeleteMacroTempl(mainModule, templMacroTagType, this.DBService, string.Format(Strings.CmdDelMacroTemplate, templMacroTagType.Label), this.OnMacroDocumentAdd, this.OnMacroDocumentDel);
        CommandStack.Push(command);
      }
      catch (Exception e)
      {
        this.logService.Error(this, e.Message);
      }
    }

    /// <summary>
    /// Gives the macro template type of a single selected tag shape whose type number is the macro
    /// tag type; any other selection gives null.
    /// </summary>
    public TemplMacroTagType MacroTagSelected()
    {
      if (Selected.Count() == 1 && Selected.First() != null && Selected.First().Data is GenericTag && (Selected.First().Data as GenericTag).UnitType.Num == (ushort)TagType.MacroTag)
      {
        return (Selected.First().Data as GenericTag).UnitType as TemplMacroTagType;
      }
      return null;
    }

    /// <summary>
    /// The main chain is checked first, then each macro group in turn, stopping at the first chain
    /// that uses the type.
    /// </summary>
    public bool IsMacroTypeUsed(TemplMacroTagType macroTagType)
    {
      Boolean result = false;
      result = DBService.IsMacroTypeUsed(macroTagType, Document.Data.MainChain);
      if (result)
        return result;

      foreach (var macroChain in Document.Data.MacroGroups)
      {
        result = DBService.IsMacroTypeUsed(macroTagType, macroChain);
        if (result)
          break;
      }
      return result;
    }

    /// <summary> Можно ли сделать отмену комманд на count шагов назад </summary>
    public Boolean CanUndo(Int32 count = 1)
    {
      // Undoing a tag deletion recreates the tag, so each of the top count commands is checked: a
      // DeleteTagCommand, on its own or as a direct child of a composite, blocks undo when
      // DBService would not allow its tag type to be created. Example: Current 4 and count 2 check
      // commands 4 and 3.
      Boolean result = true;

      // When fewer than count commands are done, nothing is checked and the answer rests on
      // UndoCanExecute alone.
      if (CommandStack.Current > -1 && CommandStack.Current + 1 >= count)
      {
        for (int i = CommandStack.Current; i > CommandStack.Current - count; i--)
        {
          if (CommandStack.Commands[i] is DatabaseCompositeCommand)
          {
            foreach (Command cmd in (CommandStack.Commands[i] as DatabaseCompositeCommand).Commands)
            {
              if (cmd is DeleteTagCommand && !DBService.CanCreateTag(logicChain, (cmd as DeleteTagCommand).WorkingTag.UnitType))
              {
                result = false;
                break;
              }
            }
          }

          if (CommandStack.Commands[i] is DeleteTagCommand)
          {
            DeleteTagCommand command = CommandStack.Commands[i] as DeleteTagCommand;
            if (!DBService.CanCreateTag(logicChain, command.WorkingTag.UnitType))
              result = false;
          }

          if (!result)
            break;
        }
      }

      return result && this.UndoCanExecute;
    }

    /// <summary> Можно ли сделать повтор комманд на count шагов вперед </summary>
    public Boolean CanRedo(Int32 count = 1)
    {
      // Redo mirrors CanUndo for tag creations: with Size 6 and Current 3, two commands lie ahead,
      // so count 2 checks indices 4 and 5, and count 3 checks none and rests on RedoCanExecute.
      Boolean result = true;

      if (CommandStack.Size > 0 && CommandStack.Size - 1 - CommandStack.Current >= count)
      {
        for (int i = CommandStack.Current + 1; i <= CommandStack.Current + count; i++)
        {
          if (CommandStack.Commands[i] is DatabaseCompositeCommand)
          {
            foreach (Command cmd in (CommandStack.Commands[i] as DatabaseCompositeCommand).Commands)
            {
              if (cmd is CreateTagCommand && !DBService.CanCreateTag(logicChain, (cmd as CreateTagCommand).WorkingTag.UnitType))
              {
                result = false;
                break;
              }
            }
          }

          if (CommandStack.Commands[i] is CreateTagCommand)
          {
            CreateTagCommand command = CommandStack.Commands[i] as CreateTagCommand;
            if (!DBService.CanCreateTag(logicChain, command.WorkingTag.UnitType))
              result = false;
          }

          if (!result)
            break;
        }
      }

      return result && this.RedoCanExecute;
    }

    #region Изменение порядка элемента
    /// <summary>
    /// Изменяет порядок элемента
    /// </summary>
    /// <param name="tag">Тэг элемента</param>
    /// <param name="tagOrder">Новый порядок как строка</param>
    public void ChangeTagOrder(GenericTag tag, string tagOrder)
    {

      // The text is trimmed and parsed as an unsigned 16-bit number; a parse failure, including
      // negative values and values over 65535, is logged and stops the change.
      ushort newOrder = 0;

      try
      {
        newOrder = Convert.ToUInt16(tagOrder.Trim());
      }
      catch (Exception e)
      {
        this.logService.Error(this, e.Message);
        return;
      }

      // Order 0 is refused, and asking for the tag's current order does nothing.
      if (newOrder == 0)
      {
        this.logService.Error(this, Strings.NullTagOrderError);
        return;
      }

      if (tag.Order == newOrder)
        return;

      // Orders beyond the chain's highest are clamped, with a warning. Example: with a highest
      // order of 12, the input "20" gives 12, and if the tag already has 12, nothing is pushed.
      var maxOrder = this.logicChain.Tags.Max(a => a.Order);

      if (newOrder > maxOrder)
      {
        newOrder = maxOrder;
        this.logService.Warning(this, string.Format(Strings.MessageWarningChangeTagOrder, newOrder));
        if (tag.Order == newOrder)
          return;
      }

      var command = DatabaseCmdCreator.ChangeTagOrder(this, this.logicChain,
        string.Format(
            Strings.CmdChangeTagOrder,
            string.Format(Strings.ElementFormat, tag.UnitType.Label, tag.ID),
            tag.Order,
            newOrder
            ),
        tag, newOrder, OnChangeOrderCmdUnit);

      this.PushCommand(command);
    }
    #endregion

    /// <summary> Свойство доступности для элемента выбора TASK </summary>
    public List<EnumItem> GetTasksEnum(CustomTemplProperty ownerProperty)
    {
      // Options are built from every Task-tag constant numbered 1 in this chain; each value
      // becomes the option value and is formatted into its description, and the list is then
      // sorted.
      List<EnumItem> list = logicChain.Constants.Where(item => item.Tag.UnitType.Num == (ushort)TagType.TaskTag && item.TemplProperty.Num == 1).Select(item => { return new EnumItem() { OwnerTempl = ownerProperty, Value = Convert.ToString(item.Value), Descrition = string.Format(Strings.TaskDescriptionFormat, Convert.ToString(item.Value)) }; }).ToList();
      list.Sort(new EnumItemComparer());
      return list;
    }

    /// <summary>
    /// Возвращает, можно ли разгруппировать выделенные объекты
    /// </summary>
    public override bool UngroupSelected_CanExecute
    {
      get
      {
        // The data check runs only when the base allows ungrouping, and a group that carries data
        // cannot be ungrouped.
        return base.UngroupSelected_CanExecute && ((selected[0] as GroupShape).Data == null);
      }
    }

    /// <summary>
    /// Установка пароля на открытие текущего документа
    /// </summary>
    /// <param name="lockPassword">Пароль</param>
    public void SetDocumentLockPassword(string lockPassword)
    {
      Document.LockPassword = lockPassword;
      // The password is set directly rather than through a command, so it cannot be undone. Only
      // the base modified flag records the change, which a save point does not mask.
      base.IsModified = true;
    }

    /// <summary>
    /// Установка комментария к документа
    /// </summary>
    /// <param name="author">Имя автора</param>
    /// <param name="comment">Комментарий</param>
    public void SetDocumentComment(string author, string comment)
    {
      // A command is pushed only when the author or the comment differs from the current values.
      if (!(Document.Author == author && Document.Comment == comment))
      {
        var command = DocumentCmdCreator.UpdateComment(this, Strings.CmdUpdateDocumentComment, author, comment);
        PushCommand(command);
      }
    }

    /// <summary>
    /// Taking a shape needs exactly one selected shape that passes ShapeTakeCondition.
    /// </summary>
    public bool TakeShapeCanExecute
    {
      get
      {
        if (selected.Count() != 1)
          return false;
        return ShapeTakeCondition(selected[0]);
      }
    }
    private bool ShapeTakeCondition(Shape shape)
    {
      // Because && binds tighter than ||, a shape qualifies when it is either dataless and
      // unrotated or carries a GenericTag; it must also be a GroupShape, RectShape, ElliShape,
      // TextShape or closed LineShape, and have no parent.
      if (
        (shape.Data == null && shape.Angle == 0 ||
        (shape.Data != null && shape.Data is GenericTag)) &&
        (shape is GroupShape ||
        shape is RectShape ||
        shape is ElliShape ||
        shape is TextShape ||
        (shape is LineShape && (shape as LineShape).closed)) &&
        shape.Parent == null)
        return true;

      return false;
    }
    private void RemoveChildsFromFrag(PageFragment frag, Shape parent)
    {
      // Children are removed from the last one backwards, each one's own children first, and each
      // leaves both fragment lists as it is detached; the loop runs until parent.Childs is null.
      while (parent.Childs != null)
      {
        var child = parent.Childs[parent.Childs.Count - 1];
        if (child.Childs != null)
          RemoveChildsFromFrag(frag, child);

        parent.RemoveChild(child);
        frag.deepList.Remove(child);
        frag.pastList.Remove(child);
      }
    }
    /// <summary>
    /// Вырезает из страницы выбранную фигуру с первым уровнем детей и кладет её в буфер обмена
    /// </summary>
    public void TakeShape()
    {
      // The single selected shape is copied into a fragment, the copy's Data is cleared, all its
      // descendants are stripped, and the fragment goes to the clipboard if one was given; the
      // shape on the page stays in place.
      var tempList = new List<Shape> { selected[0] };
      var frag = DeepCopyFromActivePage(tempList);
      frag.deepList[0].Data = null; // Удаляем ссылку на тэг
      RemoveChildsFromFrag(frag, frag.deepList[0]);
      clipboard?.Push(frag);
    }

    /// <summary>
    /// Вставляет фигуру в выбранную фигуру с одним уровнем детей. Фигура не вставляется, если есть любой конфликт.
    /// </summary>
    /// <returns></returns>
    public bool PullShapeCanExecute
    {
      get
      {
        // Needs a one-shape clipboard fragment that passes ShapeTakeCondition and a selection of
        // exactly one tag shape.
        if (clipboard.Fragment == null)
          return false;

        if (clipboard.Fragment.selList.Count() > 1)
          return false;

        var shape = clipboard.Fragment.selList[0];
        return selected.Count() == 1 && selected[0].Data != null && selected[0].Data is GenericTag && ShapeTakeCondition(shape); ;
      }
    }

    public void PullShape()
    {
      // The fragment is pulled with the document grid step, and the PullShapeCanExecute conditions
      // are checked again on it; the command is named after the target tag's type and ID.
      var frag = clipboard.Pull(document.GridStep);

      if (frag == null || frag.selList.Count() > 1 || selected.Count() != 1 || selected[0].Data == null || !(selected[0].Data is GenericTag) || !ShapeTakeCondition(frag.selList[0]))
        return;

      PullShapeCommand(selected[0], frag, string.Format(Strings.ElementFormat, (selected[0].Data as GenericTag).UnitType.Label, (selected[0].Data as GenericTag).ID));
    }

    #region Выгрузка картинки страницы из PNG
    /// <summary>
    /// Выгружает изображение из PNG файла схемы
    /// </summary>
    /// <param name="drawbox">Элемент отображения схемы</param>
    /// <returns></returns>
    public MemoryStream GetPagePNGImage(Drawbox drawbox)
    {
      // The canvas is rendered with no scaling from its top-left corner and a white background,
      // into a bitmap, and then restored.
      var tempStream = new MemoryStream();
      var canvas = drawbox.ImageCanvas;
      //Сохранение полей
      var ren = canvas.RenderTransform;
      var bounds = new Rect(canvas.Bounds.X, canvas.Bounds.Y, canvas.Bounds.Width, canvas.Bounds.Height);
      canvas.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
      canvas.RenderTransform = new ScaleTransform(1, 1);
      var sourceBackground = canvas.Background;
      canvas.Background = Brushes.White;

      //from https://github.com/AvaloniaUI/Avalonia/wiki/How-to-Render-a-Control-to-a-Bitmap
      var width = drawbox.Scale > 1 ? (int)(ActivePage.Width * drawbox.Scale) : ActivePage.Width;
      // The bitmap size follows the page and is scaled up only for zoom above 1: a 1000 by 700
      // page at scale 1.5 gives 1500 by 1050, while at scale 0.5 it stays 1000 by 700.
      var height = drawbox.Scale > 1 ? (int)(ActivePage.Height * drawbox.Scale) : ActivePage.Height;
      // The bitmap is rendered at 96 DPI and disposed when the method returns; the PNG data
      // remains in the returned stream.
      using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
      // Measure and Arrange use the canvas's own Width and Height, truncated to whole units,
      // before rendering.
      canvas.Measure(new Size((int)canvas.Width, (int)canvas.Height));
      canvas.Arrange(new Rect(new Size((int)canvas.Width, (int)canvas.Height)));
      bitmap.Render(canvas);
      bitmap.Save(tempStream);

      // Restoration runs after the image is saved: the background, the scroll viewer margin, the
      // saved transform, and a layout pass on the bounds captured before rendering.
      canvas.Background = sourceBackground;
      //for Scale > 1
      drawbox.ScrollViewerMargin();
      //Востановление полей
      canvas.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
      canvas.RenderTransform = ren;
      canvas.Measure(bounds.Size);
      canvas.Arrange(bounds);

      return tempStream;
    }
    #endregion


  }
}
