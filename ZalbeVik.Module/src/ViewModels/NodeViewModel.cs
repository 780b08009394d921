/*
 * Three Node subclasses that pass a name and a source object to the base constructor and add no
 * members, so they differ from Node only in their type.
 */
using IxmeDex.Core;
using IxmeDex.DOM;
using ZalbeVik.Module.Culture;
using ReactiveUI;
using ZalbeVik.Reactive;

namespace ZalbeVik.Module.ViewModels
{
	public class PageNode : Node
	{
		public PageNode(string name, object source) : base(name, source)
		{
		}
	}

	public class JumpSrcNode : Node
	{
		public JumpSrcNode(string name, object source) : base(name, source)
		{
		}
	}

	public class JumpDstNode : Node
	{
		public JumpDstNode(string name, object source) : base(name, source)
		{
		}
	}
}
