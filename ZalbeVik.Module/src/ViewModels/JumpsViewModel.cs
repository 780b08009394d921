/*
 * Keeps a tree of pages, jump sources and jump destinations in step with a drawing editor, and
 * ties the tree's highlight to the shape selected in the editor, or in a debugger when one is
 * attached. Editor events either rebuild the whole tree or re-run Select, which looks the selected
 * shape up in the tree. A click in the tree goes the other way through Node_OnSelected, unless
 * SwitchOn is off, in which case the click only moves the highlight. Node stores the highlight
 * through SetSelect, while its IsSelected setter only reports the view's writes, so code can move
 * the highlight without raising a click.
 */
namespace ZalbeVik.Module.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Reactive;

    using Avalonia.Controls;

    using ZalbeVik.Module.Culture;
    using ZalbeVik.Module.Debug;
    using ZalbeVik.Module.Models;
    using ZalbeVik.Reactive;

    using Drawio;
    using Drawio.Shapes;

    using ReactiveUI;

    public class JumpsViewModel : ViewModel
    {
        public JumpsViewModel(Editor editor)
        {
            this._editor = editor ?? throw new ArgumentNullException(nameof(editor));
            
            // A new shape needs a node before Select can find it, so the rebuild runs first.
            editor.OnShapeAdded += (_, __) =>
                {
                    RebuildTree();
                    Select();
                };
            
            // Deletion only rebuilds; RebuildTree carries the highlight of a source node over, and
            // no new lookup is made.
            editor.OnShapesDeleted += (_, __) => { RebuildTree(); };
            // A page change leaves the editor's selection without telling it: the highlight is
            // brought up to date first, so that the rebuild does not select again a jump of the
            // page left.
            editor.OnPageAdded += (_, __) => { Select(); RebuildTree(); };
            // The tree already covers every page, so switching pages only re-highlights and needs
            // no rebuild.
            editor.OnActivePageChanged += (_, __) => { Select(); };
            editor.OnPageDeleted += (_, __) => { RebuildTree(); };
            editor.OnSelected += Editor_OnSelected;
            editor.OnPageRenamed += (_, __) => { this.RebuildTree(); };
            editor.OnPagePropertiesChanged += (_, __) => { this.RebuildTree(); };
            editor.OnPasted += (_, __) =>
                {
                    this.RebuildTree();
                    this.Select();
                };
            // Builds the first tree; no node is highlighted until the first Select or click.
            RebuildTree();
        }

        public Node SelectedNode => _selectedNode;

        /// <summary>
        /// The page the editor shows.
        /// </summary>
        public Page ShownPage
        {
            // Reads and writes the editor's active page directly; no change notification is raised
            // here.
            get => _editor.ActivePage;
            set => _editor.ActivePage = value;
        }

        /// <summary>
        /// Top-level page nodes in page order. The same instance is cleared and refilled on each
        /// rebuild, so a bound view keeps its collection.
        /// </summary>
        public ObservableCollection<Node> ItemNodes = new ObservableCollection<Node>();

        /// <summary>
        /// Node currently shown as highlighted, or null; the paths that move the highlight clear
        /// the previous node through SetSelect(false) first.
        /// </summary>
        private Node _selectedNode = null;

        private readonly Editor _editor = null;

        /// <summary>
        /// When false, tree clicks and the selection no longer drive each other: a click only moves
        /// the highlight, and Select returns at once.
        /// </summary>
        private bool _switchOn = true;

        private Debuger _debuger = null;

        /// <summary>
        /// While set, Select reads the debugger's selected shape, and tree clicks set the
        /// debugger's shape or page instead of the editor's; the setter moves the change
        /// subscription from the old debugger to the new one.
        /// </summary>
        public Debuger Debuger
        {
            get => _debuger;
            set
            {
                if (_debuger != null)
                {
                    _debuger.OnSelectedShapeChanged -= _debuger_OnSelectedShapeChanged;
                }

                _debuger = value;

                if (_debuger != null)
                {
                    _debuger.OnSelectedShapeChanged += _debuger_OnSelectedShapeChanged;
                }
            }
        }

        /// <summary>
        /// Keeps the highlight on the debugger's selected shape.
        /// </summary>
        private void _debuger_OnSelectedShapeChanged(object sender, Shape e)
        {
            Select();
        }

        public bool SwitchOn
        {
            get => _switchOn;
            set
            {
                this._switchOn = value;
                this.OnPropertyChanged(nameof(this.SwitchOn));
            }
        }
        
        /// <summary>
        /// Rebuilds ItemNodes from the drawing: one node per page, under it one per jump source
        /// shape on that page, and under each source one per destination found on any page.
        /// Expansion is carried over from the old tree by matching names level by level, and the
        /// highlight is carried over only for source nodes. A renamed page or caption finds no
        /// match, so its node starts expanded, the default.
        /// </summary>
        private void RebuildTree()
        {
            // Deep copies of the old tree, taken before Clear; the matching below reads names and
            // states from them.
            ObservableCollection<Node> oldNodes = new ObservableCollection<Node>();
            foreach (var item in this.ItemNodes)
            {
                oldNodes.Add(item.Clone());

            }

            // The old highlight goes first: the tree view, dropping it with the old nodes, would
            // write it back as a click on the node.
            _selectedNode?.SetSelect(false);
            this.ItemNodes.Clear();

            foreach (Page page in this._editor.drawing.Pages)
            {
                PageNode pn = new PageNode(page.Name, page);
                // Matched by name, so if two pages share a name, both take the state of the first
                // old one.
                Node oldPage = oldNodes.FirstOrDefault(a => a.Name.Equals(pn.Name));
                pn.OnSelected += Node_OnSelected;

                var jumpSrcShapes = page.Shapes.Where(s => s is JumpSrcShape);
                if (jumpSrcShapes.Count() > 0)
                {
                    foreach (Shape shape in jumpSrcShapes)
                    {
                        JumpSrcShape js = shape as JumpSrcShape;
                        JumpSrcNode sn = new JumpSrcNode(js.Caption, js);
                        Node oldSrc = null;
                        if (oldPage != null && oldPage.Nodes != null)
                        {
                            oldSrc = oldPage.Nodes.FirstOrDefault(a => a.Name.Equals(sn.Name));
                        }

                        sn.OnSelected += Node_OnSelected;
                        pn.Add(sn);

                        if (oldSrc != null)
                        {
                            sn.IsExpanded = oldSrc.IsExpanded;
                            // The highlight is carried over through SetSelect, which selects
                            // nothing in the editor or the debugger; the node becomes the
                            // highlighted one, so that the next Select clears it.
                            sn.SetSelect(oldSrc.IsSelected);
                            if (oldSrc.IsSelected)
                                _selectedNode = sn;
                        }

                        var dstShapes = new List<JumpDstShape>();

                        // Destinations are gathered from every page, so a source's children can
                        // lie on other pages.
                        _editor.drawing.Pages.ForEach(p => { p.FillDstJumps(js, dstShapes); });

                        foreach (JumpDstShape dstShape in dstShapes)
                        {
                            // A destination with no signs shows the not-connected text; otherwise
                            // its first sign names it, and that name is also the key for carrying
                            // its expansion over.
                            JumpDstNode dn = new JumpDstNode(
                                dstShape.Signs.Count == 0 
                                    ? Strings.JumpNotConnected 
                                    : dstShape.Signs[0], dstShape);
                            Node oldDst = null;
                            if (oldSrc != null && oldSrc.Nodes != null)
                            {
                                oldDst = oldSrc.Nodes.FirstOrDefault(a => a.Name.Equals(dn.Name));
                            }

                            dn.OnSelected += Node_OnSelected;
                            sn.Add(dn);

                            // Only expansion is carried over here; a highlighted destination or
                            // page comes back only when Select next runs.
                            if (oldDst != null)
                            {
                                dn.IsExpanded = oldDst.IsExpanded;
                            }
                        }
                    }                    
                }

                ItemNodes.Add(pn);

                if (oldPage != null)
                {
                    pn.IsExpanded = oldPage.IsExpanded;
                }
            }
        }

        /// <summary>
        /// Handles a node's report that the view changed its IsSelected; the written value is not
        /// passed on, so a write of false counts as a click too. With SwitchOn, jump nodes select
        /// their shape and page nodes switch the page, in the debugger if one is set and otherwise
        /// in the editor; other sources are ignored. Shape clicks leave _selectedNode alone, and
        /// Select, run from the editor's or the debugger's selection event, moves it.
        /// </summary>
        private void Node_OnSelected(object sender, Node e)
        {
            if (SwitchOn)
            {
                if (e.Source is JumpSrcShape || e.Source is JumpDstShape)
                {
                    if (_debuger != null)
                    {
                        _debuger.SelectedShape = e.Source as Shape;
                    }
                    else
                    {
                        _editor.SelectShape(e.Source as Shape);
                    }
                }
                else if (e.Source is Page)
                {
                    if (_debuger != null)
                    {
                        // With a debugger, the page node is highlighted here, matched by
                        // SelectActivePage against the editor's active page.
                        _debuger.ActivePage = e.Source as Page;
                        if (_selectedNode != null)
                        {
                            _selectedNode.SetSelect(false);
                        }
                        SelectActivePage();
                    }
                    else
                    {
                        _editor.ActivePage = e.Source as Page;
                        _editor.Unselect();
                    }
                }
            }
            else
            {
                // With SwitchOn off, only the tree highlight follows the click.
                if (_selectedNode != null)
                {
                    _selectedNode.SetSelect(false);
                }

                _selectedNode = e;
                _selectedNode.SetSelect(true);
            }
        }

        private void Editor_OnSelected(object sender, EventArgs e)
        {
            this.Select();
        }

        /// <summary>
        /// Moves the highlight to the node of the selected shape: the debugger's shape when one is
        /// attached, otherwise the first of the editor's selection. Pages are searched in order and
        /// each one depth first, so a shape under several nodes highlights the first. When nothing
        /// is selected, or the shape has no node (as for a shape that is not a jump), the active
        /// page's node is highlighted.
        /// </summary>
        private void Select()
        {
            if (!SwitchOn)
            {
                return;
            }

            if (_selectedNode != null)
            {
                _selectedNode.SetSelect(false);
            }

            Shape source = null;
            if (_debuger != null)
            {
                source = _debuger.SelectedShape;
            }
            else
            {
                source = _editor.Selected.FirstOrDefault();
            }


            if (source == null)
            {
                this.SelectActivePage();
                return;
            }

            foreach (Node node in this.ItemNodes)
            {
                Node sel = node.Find(source);
                if (sel != null)
                {
                    _selectedNode = sel;
                    _selectedNode.SetSelect(true);
                    return;
                }
            }

            this.SelectActivePage();
        }
        
        private void SelectActivePage()
        {
            // Compared by reference to the editor's active page; with no match the highlight
            // becomes null.
            _selectedNode = this.ItemNodes.Where(n => n.Source == this._editor.ActivePage).FirstOrDefault();
            _selectedNode?.SetSelect(true);
        }

        private ReactiveCommand<Unit, Unit> collapseAllCommand;

        /// <summary>
        /// Created on first use and kept. Collapse walks up through the parents, so collapsing any
        /// node also collapses its ancestors; here every node ends up collapsed.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CollapseAllCommand => collapseAllCommand
                                                               ?? (collapseAllCommand =
                                                                       ReactiveCommand.Create(
                                                                           () =>
                                                                               {
                                                                                   foreach (Node node in this.ItemNodes)
                                                                                   {
                                                                                       node.CollapseAll();
                                                                                   }
                                                                               }));

        private ReactiveCommand<Unit, Unit> expandAllCommand;

        /// <summary>
        /// Expand also opens every ancestor, so each node ends up expanded.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ExpandAllCommand => expandAllCommand
                                                               ?? (expandAllCommand =
                                                                       ReactiveCommand.Create(
                                                                           () =>
                                                                               {
                                                                                   foreach (Node node in this.ItemNodes)
                                                                                   {
                                                                                       node.ExpandAll();
                                                                                   }
                                                                               }));
    }

    /// <summary>
    /// Tree item shared by pages, jump sources and destinations: Source is the object it stands
    /// for, and Name is the text shown and the key RebuildTree uses to match old state.
    /// </summary>
    public class Node : ViewModel
    {
        public Node(string name, object source)
        {
            this.Name = name;
            this.Source = source;
        }

        public object Source { get; private set; }

        public string Name { get; private set; }

        public Node Parent { get; private set; }

        public ObservableCollection<Node> Nodes { get; private set; }

        /// <summary>
        /// Deep copy of name, source, expansion and highlight, written straight to the fields so
        /// that no notification or OnSelected is raised; event handlers are not copied.
        /// </summary>
        public Node Clone()
        {
            Node n = new Node(this.Name, this.Source)
                {_isExpanded = this.IsExpanded, _isSelected = this.IsSelected};
            if (this.Nodes != null)
            {
                foreach (var node in this.Nodes)
                {
                    n.Add(node.Clone());
                }
            }

            return n;
        }

        /// <summary>
        /// Creates the child list on the first add, skips a node already in it, and sets Parent
        /// either way; Nodes stays null for a node that never had children, which callers check.
        /// </summary>
        public void Add(Node node)
        {
            if (Nodes == null)
            {
                Nodes = new ObservableCollection<Node>();
            }

            if (!Nodes.Contains(node))
            {
                Nodes.Add(node);
            }

            node.Parent = this;
        }

        public void ExpandAll()
        {
            if (Nodes != null)
            {
                foreach (var node in Nodes)
                {
                    node.ExpandAll();
                }
            }

            Expand();
        }

        public void CollapseAll()
        {
            if (Nodes != null)
            {
                foreach (var node in Nodes)
                {
                    node.CollapseAll();
                }
            }

            Collapse();
        }

        public void Expand()
        {
            if (Parent != null)
            {
                Parent.Expand();
            }

            IsExpanded = true;
        }

        /// <summary>
        /// Closes the ancestors as well; for example, collapsing a destination also closes its
        /// source and its page.
        /// </summary>
        public void Collapse()
        {
            if (Parent != null)
            {
                Parent.Collapse();
            }

            IsExpanded = false;
        }

        private bool _isSelected;

        /// <summary>
        /// The setter stores nothing: when the view writes a value other than the stored one it
        /// only raises OnSelected, and the handler decides the highlight, which is then stored
        /// through SetSelect.
        /// </summary>
        public bool IsSelected
        {
            get => this._isSelected;
            set
            {
                if (this._isSelected != value)
                {
                    OnSelected?.Invoke(this, this);
                }
            }
        }

        /// <summary>
        /// Stores the highlight and notifies the view without raising OnSelected, so highlighting
        /// done by code is not taken for a click.
        /// </summary>
        public void SetSelect(bool sel)
        {
            this._isSelected = sel;
            this.OnPropertyChanged("IsSelected");
        }

        /// <summary>
        /// New nodes start expanded, which is also the state of any node whose old counterpart is
        /// not found.
        /// </summary>
        private bool _isExpanded = true;

        public bool IsExpanded
        {
            get => this._isExpanded;
            set
            {
                this._isExpanded = value;
                this.OnPropertyChanged(nameof(this.IsExpanded));
            }
        }

        public event EventHandler<Node> OnSelected;

        /// <summary>
        /// Depth-first search for the node whose Source is the given object, compared by reference.
        /// It returns this node if it matches, otherwise the first hit among the children in order,
        /// or null.
        /// </summary>
        public Node Find(object obj)
        {
            if (obj == Source)
            {
                return this;
            }

            if (Nodes == null)
            {
                return null;
            }

            foreach (var node in Nodes)
            {
                Node sel = node.Find(obj);
                if (sel != null)
                {
                    return sel;
                }
            }

            return null;
        }
    }
}
