/*
 * Keeps the panel state for the unit (a GenericTag) picked in the editor or the communicator, and
 * pushes checkbox and order edits back to the editor. Editor and communicator events all end in
 * the SelectedUnit setter, which toggles the type tree, order editing and HasModule, picks the
 * matching type node, raises notifications and then rebuilds the Constants, Characters,
 * Parameters, Inputs and Outputs lists. UpdateUnitTypeList builds a tree of tag types whose node
 * selections feed SelectedUnitType, which CreateUnitCommand uses. Jack add and delete events only
 * re-sync the check state of connection point items already listed for the current unit.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Linq;
using System.Collections.Generic;

using ReactiveUI;

using IxmeDex.DbAccess;
using ZalbeVik.Reactive;
using ZalbeVik.Module.Models;
using ZalbeVik.Module.Culture;

using Drawio;
using Drawio.Shapes;
using IxmeDex.DOM;


namespace ZalbeVik.Module.ViewModels
{
    public class UnitViewModel : ViewModel
    {
        /// <summary>
        /// Source of all tag data and target of every edit; the constructor subscribes to its
        /// events for the object's lifetime.
        /// </summary>
        private readonly Editor editor;
        private readonly Communicator commDevice;

        /// <summary>
        /// True while a unit is selected; IsEnabledOrder also needs isEditiedOrder, which the
        /// debugger state clears.
        /// </summary>
        private bool isEnabledOrder;
        /// <summary>
        /// The node the user highlighted in the type tree, which may be a folder; SelectedUnitType
        /// holds only nodes with a Source.
        /// </summary>
        private TagTypeNodeViewModel selectedTreeTypeNode = null;
        private bool isEnabledUnitTypes = true;
        private TagTypeNodeViewModel selectedUnitType;
        private TagViewModel selectedUnit;

        private ConnectionPointViewModel selectedInput;
        private bool canChahgedInputs;
        private bool canAddInput;
        private bool canDelInput;

        public string ID
        {
            get
            {
                if (selectedUnit == null)
                    return string.Empty;
                else return selectedUnit.Tag.ID.ToString();
            }
        }

        //-----------------------------------------------------------
        public string FullID
        {
            get
            {
                if (selectedUnit == null)
                    return string.Empty;
                else return string.Format(Strings.ElementFormat,
                           selectedUnit.Tag.UnitType.Label, selectedUnit.Tag.ID);
            }
        }

        // -------------------------------------------------------
        public bool IsEnabledOrder
        {
            // Example: with a unit selected and the debugger active, isEnabledOrder is true but
            // isEditiedOrder is false, so the result is false.
            get { return isEnabledOrder && isEditiedOrder; }
        }

        public string Order
        {
            get
            {
                // Returns empty while the base class reports Order as resetting, and when no unit
                // is selected.
                if (selectedUnit == null || IsResetting(nameof(Order)))
                    return string.Empty;
                else return selectedUnit.Tag.Order.ToString();
            }
            // Needs a selected unit, since selectedUnit is dereferenced; the raw text goes to the
            // editor unparsed.
            set { editor.ChangeTagOrder(selectedUnit.Tag, value); PostPropertyChanged(nameof(Order)); }
        }

        //----------------------------------------------------------------------
        private TagTypeNodeViewModel FindUnitType(TemplTagType tagType)
        {
            // Top-level nodes are tried in UnitTreeTypes order and the all-types root is added
            // first, so a match under the root wins over its copy in a directory branch; returns
            // null if nothing matches.
            TagTypeNodeViewModel node = null;
            foreach (var item in UnitTreeTypes)
            {
                node = item.Find(tagType) as TagTypeNodeViewModel;
                if (node != null) break;
            }
            return node;
        }
        //----------------------------------------------------------------------
        private TagTypeNodeViewModel AddBranchType(TagTypeNodeViewModel parent, string name)
        {
            // Folder nodes start collapsed and share the single selection handler; a null parent
            // makes a top-level node.
            TagTypeNodeViewModel tagTypeNode = new TagTypeNodeViewModel(name);
            tagTypeNode.OnSelected += Node_OnSelected;
            tagTypeNode.IsExpanded = false;

            if (parent == null)
                UnitTreeTypes.Add(tagTypeNode);
            else parent.Add(tagTypeNode);

            return tagTypeNode;
        }
        //----------------------------------------------------------------------
        private TagTypeNodeViewModel FindInBranchType(TagTypeNodeViewModel parent, string name)
        {
            // Exact, case-sensitive match on Name among top-level nodes or the parent's children;
            // the first match wins, and a parent without Nodes yields null.
            TagTypeNodeViewModel tagTypeNode = null;

            if (parent == null)
            {
                foreach (var item in UnitTreeTypes)
                {
                    if (item.Name.Equals(name))
                    {
                        tagTypeNode = item; break;
                    }
                }
            }
            else
            {
                if (parent.Nodes != null)
                {
                    foreach (var item in parent.Nodes)
                    {
                        if (item.Name.Equals(name))
                        {
                            tagTypeNode = item as TagTypeNodeViewModel; break;
                        }
                    }
                }
            }
            return tagTypeNode;
        }
        //----------------------------------------------------------------------
        private void UpdateViewUnitTreeTypes(TagTypeNodeViewModel typeNode)
        {
            // Refreshes this node's view and then each child's, depth first; leaves with null
            // Nodes stop the recursion.
            if (typeNode.Nodes != null)
            {
                typeNode.UpdateViewNodes();
                foreach (var item in typeNode.Nodes)
                {
                    UpdateViewUnitTreeTypes(item as TagTypeNodeViewModel);
                }
            }
        }

        //----------------------------------------------------------------------
        public void UpdateUnitTypeList()
        {
            // Discards and rebuilds the whole tree, so every type node is new afterwards.
            List<TemplTagType> unitTypes = editor.GetTagTypes();

            UnitTreeTypes.Clear();
            // The old highlighted node belongs to the discarded tree, so the reference is dropped
            // rather than kept.
            selectedTreeTypeNode = null;

            // The root collects one leaf for every type; types also get a second leaf under their
            // directory path.
            TagTypeNodeViewModel root = new TagTypeNodeViewModel(Strings.AllTypes);
            UnitTreeTypes.Add(root);
            root.OnSelected += Node_OnSelected;
            root.IsExpanded = false;

            foreach (var type in unitTypes)
            {
                if (type.Directory != null)
                {
                    // Directory is split on '|' with each part trimmed; example: "Logic | Timers"
                    // gives ["Logic","Timers"], so a top-level "Logic" folder, a "Timers" folder
                    // under it and the type leaf under "Timers" are found or created. An empty
                    // Directory gives one part with an empty name, and a first part equal to the
                    // root caption reuses the root node.
                    List<string> lst = new List<string>(type.Directory.Split('|')).
                             Select(a => { return a = a.Trim(); }).ToList();
                    TagTypeNodeViewModel parent = null;
                    for (int j = 0; j < lst.Count(); j++)
                    {
                        // Reuses an existing folder so types with the same path share branches.
                        TagTypeNodeViewModel item = FindInBranchType(parent, lst[j]);
                        if (item == null)
                            item = AddBranchType(parent, lst[j]);

                        parent = item;

                        // Only after the last path part is reached is the type leaf added, under
                        // the deepest folder.
                        if (j == lst.Count() - 1)
                        {
                            TagTypeNodeViewModel nodeType = new TagTypeNodeViewModel(type);
                            nodeType.OnSelected += Node_OnSelected;
                            parent.Add(nodeType);
                        }
                    }
                }

                // Runs for every type, including those with a null Directory, which appear only
                // under the root.
                TagTypeNodeViewModel rootNodeType = new TagTypeNodeViewModel(type);
                rootNodeType.OnSelected += Node_OnSelected;
                root.Add(rootNodeType);
            }
            // Points SelectedUnitType at a node in the new tree, since the previous node was
            // discarded.
            if (SelectedUnit != null)
                SelectedUnitType = FindUnitType(SelectedUnit.Tag.UnitType);

            // Notifies the collection first, then refreshes each node's view recursively.
            OnPropertyChanged("UnitTreeTypes");
            foreach (var item in UnitTreeTypes)
            {
                UpdateViewUnitTreeTypes(item);
            }
        }

        private void Node_OnSelected(object sender, Node e)
        {
            // Keeps a single highlighted node: the previous one is unselected before the new one
            // is marked.
            if (selectedTreeTypeNode != null)
                selectedTreeTypeNode.SetSelect(false);

            e.SetSelect(true);

            selectedTreeTypeNode = e as TagTypeNodeViewModel;
            // Only type leaves carry a Source; choosing a folder clears SelectedUnitType, which
            // also stops CreateUnitCommand from executing.
            if (selectedTreeTypeNode.Source != null)
                SelectedUnitType = selectedTreeTypeNode;
            else SelectedUnitType = null;
        }

        //----------------------------------------------------------------------
        private void DoUpdateConstants()
        {
            // Old items are deregistered before the list is cleared so discarded view models stop
            // reacting to events; with no unit the list stays empty.
            foreach (var item in Constants) item.EventDeregistry();
            Constants.Clear();
            if (selectedUnit != null)
            {
                List<PropertyKeyPair> list = editor.GetConstants(selectedUnit.Tag);
                foreach (var item in list)
                {
                    Constants.Add(
                        ConstantViewModelFactory.Create(this, editor, commDevice, selectedUnit.Tag,
                                item.TemplProperty, item.ConnProperty));
                }
            }
        }

        //----------------------------------------------------------------------
        private void DoUpdateCharacters()
        {
            // Same rebuild as the constants, drawing the pairs from editor.GetCharacters.
            foreach (var item in Characters) item.EventDeregistry();
            Characters.Clear();
            if (selectedUnit != null)
            {
                List<PropertyKeyPair> list = editor.GetCharacters(selectedUnit.Tag);
                foreach (var item in list)
                {
                    Characters.Add(
                        CharacterViewModelFactory.Create(this, editor, commDevice, selectedUnit.Tag,
                                item.TemplProperty, item.ConnProperty));
                }
            }
        }

        //----------------------------------------------------------------------
        private void DoUpdateParameters()
        {
            // Same rebuild again, drawing the pairs from editor.GetParameters.
            foreach (var item in Parameters) item.EventDeregistry();
            Parameters.Clear();
            if (selectedUnit != null)
            {
                List<PropertyKeyPair> list = editor.GetParameters(selectedUnit.Tag);
                foreach (var item in list)
                {
                    Parameters.Add(
                        ParameterViewModelFactory.Create(this, editor, commDevice, selectedUnit.Tag,
                                item.TemplProperty, item.ConnProperty));
                }
            }
        }

        //----------------------------------------------------------------------
        private void DoUpdateConnectionPoints()
        {
            // Both connection lists are deregistered and cleared together, before any new items
            // are built.
            foreach (var item in Inputs) item.EventDeregistry();
            Inputs.Clear();
            foreach (var item in Outputs) item.EventDeregistry();
            Outputs.Clear();

            if (selectedUnit != null)
            {
                // The editor's selected points for this unit mark which inputs and outputs are
                // shown as checked.
                List<ConnectionPoint> connectionPoints = editor.GetSelectedConnectionPoints(selectedUnit.Tag);

                var inputs = editor.GetInputs(selectedUnit.Tag);
                foreach (var item in inputs)
                {
                    // When the point is in the selected list, that instance is used and the item
                    // starts checked; the following flag is true when the editor reports no
                    // connection for the point.
                    ConnectionPoint key = connectionPoints.Find(a => a.Equals(item));
                    Inputs.Add(new ConnectionPointViewModel(this, editor, commDevice,
                         key ?? item, key != null, editor.HasConnection(item) == false,
                            DoCheckedConnectionPoint));
                }

                // Outputs are built the same way as inputs, from editor.GetOutput.
                var outputs = editor.GetOutput(selectedUnit.Tag);
                foreach (var item in outputs)
                {
                    ConnectionPoint key = connectionPoints.Find(a => a.Equals(item));
                    Outputs.Add(new ConnectionPointViewModel(this, editor, commDevice,
                        key ?? item, key != null, editor.HasConnection(item) == false,
                            DoCheckedConnectionPoint));
                }

            }
        }

        //----------------------------------------------------------------------
        private void DoUpdatePropertyLists()
        {
            // Cleared first so SelectedProperty cannot refer to an item from the lists about to be
            // discarded.
            SelectedProperty = null;

            DoUpdateConstants();
            DoUpdateCharacters();
            DoUpdateParameters();
            DoUpdateConnectionPoints();
        }

        public bool IsEnabledUnitTypes
        {
            get { return isEnabledUnitTypes;}
            set
            {
                isEnabledUnitTypes = value;

                OnPropertyChanged("IsEnabledUnitTypes");
                
                // Disabling closes the tree popup and drops its highlight; enabling restores
                // neither.
                if (!isEnabledUnitTypes)
                {
                    IsOpenTreeTypes = false;
                    OnPropertyChanged("IsOpenTreeTypes");

                    if (selectedTreeTypeNode != null)
                        selectedTreeTypeNode.SetSelect(false);

                    selectedTreeTypeNode = null;
                }
            }
        }

        /// <summary>
        /// Raises a change notification on every set, even when the value is the same.
        /// </summary>
        public TagTypeNodeViewModel SelectedUnitType
        {
            get => selectedUnitType;
            set
            {
                selectedUnitType = value;

                OnPropertyChanged("SelectedUnitType");
            }
        }

        // ---------------------------------------------------------
        public bool IsOpenTreeTypes { get; set; }

        //----------------------------------------------------------------------
        public TagViewModel SelectedUnit
        {
            get => selectedUnit;
            set
            {
                // The field is set first because the notifications and list rebuilds below read
                // it.
                selectedUnit = value;

                if (selectedUnit != null)
                {
                    // A selected unit replaces any association connection shown by AssViewModel,
                    // which must already exist, so a unit cannot be set before the constructor has
                    // created it.
                    if (AssViewModel.HasAss)
                    AssViewModel.SelectedConn = null;

                    // Disabling the type tree also clears selectedTreeTypeNode, so the fallback in
                    // the null branch below finds a highlighted leaf only if one was picked after
                    // this point.
                    IsEnabledUnitTypes = false;
                    isEnabledOrder = true;
                    HasModule = true;
                }
                else
                {
                    IsEnabledUnitTypes = true;
                    isEnabledOrder = false;
                    HasModule = false;
                }

                // A unit dictates its own type; with no unit, a highlighted type leaf in the tree
                // is kept. Example: DoSelectedShape first sets null, so a leaf the user just
                // picked stays as SelectedUnitType when no shape holds a unit.
                if (value != null)
                    SelectedUnitType = FindUnitType(value.Tag.UnitType);
                else
                {
                    if (selectedTreeTypeNode?.Source != null)
                        SelectedUnitType = selectedTreeTypeNode;
                    else
                        SelectedUnitType = null;
                }

                // Notifications go out before the lists are rebuilt; IsEnabledOrder is raised here
                // because isEnabledOrder was set through its field.
                OnPropertyChanged("SelectedUnit");
                OnPropertyChanged("ID");
                OnPropertyChanged("FullID");
                OnPropertyChanged("Order");
                OnPropertyChanged("IsEnabledOrder");
                //---
                DoUpdatePropertyLists();
            }
        }

        //----------------------------------------------------------------------
        public ObservableCollection<TagTypeViewModel> UnitTypes { get; } =
                    new ObservableCollection<TagTypeViewModel>();

        //----------------------------------------------------------------------
        public ObservableCollection<TagTypeNodeViewModel> UnitTreeTypes { get; } =
                    new ObservableCollection<TagTypeNodeViewModel>();

        //----------------------------------------------------------------------
        public ObservableCollection<PropertyViewModel> Constants { get; } =
                    new ObservableCollection<PropertyViewModel>();

        //----------------------------------------------------------------------
        public ObservableCollection<PropertyViewModel> Characters { get; } =
                    new ObservableCollection<PropertyViewModel>();

        //----------------------------------------------------------------------
        public ObservableCollection<PropertyViewModel> Parameters { get; } =
                    new ObservableCollection<PropertyViewModel>();

        //----------------------------------------------------------------------
        public ObservableCollection<ConnectionPointViewModel> Inputs { get; } =
                    new ObservableCollection<ConnectionPointViewModel>();

        //----------------------------------------------------------------------
        public ObservableCollection<ConnectionPointViewModel> Outputs { get; } =
                    new ObservableCollection<ConnectionPointViewModel>();

        public ConnectionPointViewModel SelectedInput
        {
            get => selectedInput;
            set
            {
                selectedInput = value;
            }
        }

        public bool CanChangedInputs
        {
            get => canChahgedInputs;
            // Like CanAddInput and CanDelInput, this only stores the value and raises its
            // notification.
            set {  canChahgedInputs = value; OnPropertyChanged(nameof(CanChangedInputs));}
        }

        public bool CanAddInput
        {
            get => canAddInput;
            set { canAddInput = value; OnPropertyChanged(nameof(CanAddInput)); }
        }

        public bool CanDelInput
        {
            get => canDelInput;
            set { canDelInput = value; OnPropertyChanged(nameof(CanDelInput)); }
        }
        //----------------------------------------------------------------------
        private void DoCheckedConnectionPoint(object sender, CheckStateEventArgs e)
        {
            // Called back by a connection point item when its check state changes; checking asks
            // the editor to add the matching input or output, unchecking deletes the jack for
            // either kind, and other point types do nothing.
            ConnectionPointViewModel Connector = (ConnectionPointViewModel)sender;

            //логика отображения состояния основных точек подключения.

            if (Connector.connectionPoint.PointType == ConnectionPointType.Input) // Для входного соединения...
            {
                if (e.Check)     // Если добавлено соединение...
                {
                    editor.AddInput(Connector.connectionPoint);
                }
                else
                {
                    editor.DeleteJackForConnectionPoint(Connector.connectionPoint);
                }
            }
            if (Connector.connectionPoint.PointType == ConnectionPointType.Output) // Для выходного соединения...
            {
                if (e.Check)     // Если добавлено соединение...
                {
                    editor.AddOutput(Connector.connectionPoint);
                }
                else
                {
                    editor.DeleteJackForConnectionPoint(Connector.connectionPoint);
                }
            }

            // -----------------------------------------------------------------------------   
        }

        //----------------------------------------------------------------------
        private void DoSelectedUnit(object sender, SelectedUnitEventArgs e)
        {
            // A new wrapper is built for each event, so selecting the same tag again still
            // rebuilds every list.
            if (e.SelectedTag != null)
            {
                SelectedUnit = new TagViewModel(e.SelectedTag);
            }
            else SelectedUnit = null;
        }

        //----------------------------------------------------------------------
        private void DoSelectedProperty(object sender, SelectedPropertyEventArgs e)
        {
            // The property's template type picks which list is searched; the checks are separate
            // ifs, so a later match overrides an earlier one.
            PropertyViewModel propertyTypeViewModel = null;
            if (e.TemplProperty is TemplCharacter)
            {
                propertyTypeViewModel = Characters.FirstOrDefault(a =>
                          a.Tag.Equals(e.Tag) && a.TemplProperty.Equals(e.TemplProperty));
            }
            if (e.TemplProperty is TemplConstant)
            {
                propertyTypeViewModel = Constants.FirstOrDefault(a =>
                        a.Tag.Equals(e.Tag) && a.TemplProperty.Equals(e.TemplProperty));
            }
            if (e.TemplProperty is TemplParam)
            {
                propertyTypeViewModel = Parameters.FirstOrDefault(a =>
                        a.Tag.Equals(e.Tag) && a.TemplProperty.Equals(e.TemplProperty));
            }

            // Nothing happens if no item for this tag and property is listed, for example when
            // another unit is shown.
            if (propertyTypeViewModel != null)
            {
                // ConnProperty is only set when its presence differs: a null selection clears an
                // existing one, a non-null selection fills an empty one, and when both are
                // non-null the existing ConnProperty is kept.
                if (e.SelectedProperty == null && propertyTypeViewModel.ConnProperty != null)
                {
                    propertyTypeViewModel.ConnProperty = null;
                }
                else if (e.SelectedProperty != null && propertyTypeViewModel.ConnProperty == null)
                {
                    propertyTypeViewModel.ConnProperty = e.SelectedProperty;
                }
                // The view state is refreshed for every found item, whether or not ConnProperty
                // changed.
                propertyTypeViewModel.UpdateViewState();
            }
        }

        //----------------------------------------------------------------------
        public PropertyViewModel SelectedProperty
        {
            get => selectedProperty;
            set
            {
                selectedProperty = value;

                OnPropertyChanged("SelectedProperty");
            }
        }

        //----------------------------------------------------------------------
        // --- constructor ----------------------------------------------------
        public UnitViewModel(Editor editor, Communicator commDevice)
        {
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
            this.commDevice = commDevice ?? throw new ArgumentNullException(nameof(commDevice));

            // Selection and paste share one handler, since both leave a new shape selection to
            // read.
            editor.OnSelectedUnit += DoSelectedUnit;
            editor.OnSelected += DoSelectedShape;
            editor.OnPasted += DoSelectedShape;
            editor.OnShapeAdded += DoAddedShape;
            editor.OnShapesDeleted += DoDeletedShapes;
            editor.OnSelectedProperty += DoSelectedProperty;
            editor.OnJackAdded += DoAddedJack;
            editor.OnJackDeleted += DoDeletedJack;

            commDevice.OnSelectedCommDevShape += DoSelectedCommDevShape;
            commDevice.OnDebugerState += DoDebugerStateEvent;

            // Builds the type tree while SelectedUnit is still null, so no SelectedUnitType is
            // restored here.
            UpdateUnitTypeList();

            // Created after the subscriptions and the tree build; the SelectedUnit setter
            // dereferences it once a unit is set.
            AssViewModel = new AssociationViewModel(editor, commDevice, this);
        }

        public AssociationViewModel AssViewModel { get; }

        // ------------------------------------
        private bool hasModule;

        /// <summary>
        /// Raises its notification on every set, even when the value is unchanged.
        /// </summary>
        public bool HasModule
        {
            get => hasModule;
            set
            {
                hasModule = value;
                OnPropertyChanged("HasModule");
            }
        }

        //----------------------------------------------------------------------
        private void DoSelectedShape(object sender, EventArgs e)
        {
            // Clearing first empties the lists and sets HasModule false, which stays as the result
            // when zero or several shapes are selected.
            SelectedUnit = null;

            // Only a single selected shape is inspected: a tag selects its unit, other data clears
            // HasModule, and a shape without data sets HasModule and clears the create-unit
            // tooltip.
            if (editor.Selected.Count() == 1 && editor.Selected.First() != null)
            {
                var data = editor.Selected.First().Data;

                if (data != null)
                {
                    if (data is GenericTag)
                    {
                       SelectedUnit = new TagViewModel(data as GenericTag);
                    }else HasModule = false;
                }
                else
                {
                    HasModule = true;
                    // The tooltip is only reset and notified when it currently holds text.
                    if (!string.IsNullOrEmpty(CreateUnitToolTip))
                    {
                        CreateUnitToolTip = null;
                        OnPropertyChanged(nameof(CreateUnitToolTip));
                    }
                }
            }
        }

        //-----------------
        private void DoSelectedCommDevShape(object sender, SelectedCommDevShapeEventArgs e)
        {
            // Same flow as editor selection: clear first, then select the shape's tag if it has
            // one.
            SelectedUnit = null;

            if ((e.SelectedShape != null) && e.SelectedShape.Data is GenericTag)
            {
               SelectedUnit = new TagViewModel(e.SelectedShape.Data as GenericTag);               
            }
            else HasModule = false;
        }

        //-----------------
        private void DoAddedShape(object sender, ShapeEventArgs e)
        {
            // An undone add shows the selection that the editor has put back.
            if (!e.Executed)
            {
                DoSelectedShape(sender, e);
                return;
            }
            // For an executed add, the unit is cleared and HasModule set by shape kind; a jump
            // source shape or JmpAssociation data also clears AssViewModel.HasAss.
            if (SelectedUnit != null)
                SelectedUnit = null;

            if ((e.Shape is JumpSrcShape || e.Shape.Data is JmpAssociation) == true)
            {
                HasModule = false;
                AssViewModel.HasAss = false;
            }
            else HasModule = true;
        }
        //-----------------
        private void DoDeletedShapes(object sender, ShapesDeletedEventArgs e)
        {
            // True only when the deleted list holds at least one shape with JmpAssociation data
            // and e.Executed is false.
            if (e.DelList.FindAll(a => a.Data is JmpAssociation).Any(a => !e.Executed))
            {
                HasModule = false;
                AssViewModel.HasAss = false;
            }
        }
        //-----------------
        private void DoAddedJack(object sender, JackEventArgs e)
        {
            // Jacks without data are ignored; for the rest the matching item is looked up in the
            // list for the point's type.
            if (e.Jack.Data == null)
                return;

            ConnectionPoint key = e.Jack.Data as ConnectionPoint;
            ConnectionPointViewModel item = null;

                if (key.PointType == ConnectionPointType.Input)
                    item = Inputs.FirstOrDefault(a => a.connectionPoint.Equals(key));

                if (key.PointType == ConnectionPointType.Output)
                    item = Outputs.FirstOrDefault(a => a.connectionPoint.Equals(key));

            // An executed add checks the item and an undone add unchecks it; points not listed for
            // the current unit are ignored.
            item?.UpdateCheckState(e.Executed);
        }

        //-----------------
        private void DoDeletedJack(object sender, JackEventArgs e)
        {
            ConnectionPoint key = e.Jack.Data as ConnectionPoint;
            ConnectionPointViewModel item = null;

            // Jacks whose data is not a ConnectionPoint are ignored.
            if (key == null)
                return;

            if (key.PointType == ConnectionPointType.Input)
                item = Inputs.FirstOrDefault(a => a.connectionPoint.Equals(key));

            if (key.PointType == ConnectionPointType.Output)
                item = Outputs.FirstOrDefault(a => a.connectionPoint.Equals(key));

            // Inverse of DoAddedJack: an executed delete unchecks the item and an undone delete
            // checks it again.
            item?.UpdateCheckState(!e.Executed);
        }

        private ReactiveCommand<Unit, Unit> createUnitCommand;

        /// <summary>
        /// Filled by the editor's can-execute callback and cleared in DoSelectedShape; only this
        /// class sets it.
        /// </summary>
        public string CreateUnitToolTip { get; private set; } = null;

        //----------------------------------------------------------------------
        public ReactiveCommand<Unit, Unit> CreateUnitCommand
        {
            get
            {
                // Built on first access and cached. Executing creates a unit of SelectedUnitType's
                // tag type; enablement follows a PropertyBool over a predicate that
                // short-circuits, so the editor is asked only when a type is selected.
                return createUnitCommand ??
                       (createUnitCommand = ReactiveCommand.Create(
                            () => { editor.CreateUnit(SelectedUnitType.TagType); },
                             new PropertyBool(this,
                                a => (SelectedUnitType != null) &&
                                    editor.CreateUnit_CanExecute(SelectedUnitType.TagType,
                                      t => 
                                        { 
                                            // The editor can hand back a reason text, which is
                                            // stored and notified for binding as a tooltip.
                                            CreateUnitToolTip = t; OnPropertyChanged(nameof(CreateUnitToolTip));
                                        })
                            ).WhenAnyValue(x => x.IsTrue)));
            }
        }

        public void UpdateTagTypeAttributes(TemplTagType tagType)
        {
            // Only a change to the selected unit's own type refreshes the label in FullID and the
            // bound type; other types are ignored.
            if (selectedUnit != null && selectedUnit.Tag.UnitType.Equals(tagType))
            {
                OnPropertyChanged(nameof(FullID));
                OnPropertyChanged(nameof(SelectedUnitType));
            }
        }

        /// <summary>
        /// True by default and while the debugger is inactive.
        /// </summary>
        private bool isEditiedOrder = true;

        //-----
        private void DoDebugerStateEvent(object sender, DebugerStateEventArgs e)
        {
            // Example: ActiveFlag true sets this to false, so IsEnabledOrder is false even with a
            // unit selected.
            isEditiedOrder = !e.ActiveFlag;
            OnPropertyChanged(nameof(IsEnabledOrder));
        }

        private PropertyViewModel selectedProperty;

        // ---------------------
        private Node selectedNodeType = null;

        public Node SelectedTypeNode
        {
            get => selectedNodeType; 
            set
            {
                // Reference comparison; only a new non-null node is marked IsSelected, and the
                // previous node is left as it is.
                if (value != selectedNodeType)
                {
                    selectedNodeType = value;
                    if (selectedNodeType != null)
                        selectedNodeType.IsSelected = true;
                    OnPropertyChanged(nameof(SelectedTypeNode));
                }
            }
        }
    }
}
