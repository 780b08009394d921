namespace IxmeDex.DOM
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IxmeDex.DbAccess;

    /// <summary>
    /// A block copied out of its chain (into the clipboard, a stencil or a conversion): its type and
    /// the values of its constants, characters and parameters as text, so that it can be made again
    /// in any chain, even one built from other templates (matched by label).
    /// </summary>
    public class PackedTag
    {
        public PackedTag()
        {
        }

        public PackedTag(GenericTag tag, LogicChain chain)
        {
            if (tag == null)
            {
                throw new ArgumentNullException(nameof(tag));
            }

            if (chain == null)
            {
                throw new ArgumentNullException(nameof(chain));
            }

            this.Tag = tag;
            this.OldTag = tag;
            this.UnitType = tag.UnitType;
            this.Label = tag.UnitType?.Label;
            this.Order = tag.Order;

            this.Constants = chain.Constants.Where(a => a.Tag == tag).Select(a => new PackedConstant
            {
                TemplProperty = a.TemplProperty,
                Label = a.TemplProperty.Label,
                ValueType = a.Value != null ? a.Value.ConstantType : a.TemplProperty.ConstantType.ConstantType,
                StringValue = a.Value?.StringValue,
                constant = a,
            }).ToList();

            this.Characters = chain.Characters.Where(a => a.Tag == tag).Select(a => new PackedCharacter
            {
                TemplProperty = a.TemplProperty,
                Label = a.TemplProperty.Label,
                StringValue = a.Value,
            }).ToList();

            this.Parameters = chain.Parameters.Where(a => a.Tag == tag).Select(a => new PackedParameter
            {
                TemplProperty = a.TemplProperty,
                Label = a.TemplProperty.Label,
                ValueType = a.Value != null ? a.Value.DataType : a.TemplProperty.ParamType.ValueType,
                StringValue = a.Value?.StringValue,
            }).ToList();
        }

        /// <summary>
        /// The block the copy stands for: the source block, replaced by the new one once it is made.
        /// </summary>
        public GenericTag Tag { get; set; }

        /// <summary>
        /// The source block (its ID is named in messages after Tag was replaced).
        /// </summary>
        public GenericTag OldTag { get; set; }

        /// <summary>
        /// Label of the block type ("Task" for the task block).
        /// </summary>
        public string Label { get; set; }

        public TemplTagType UnitType { get; set; }

        public ushort Order { get; set; }

        public List<PackedConstant> Constants { get; set; } = new List<PackedConstant>();

        public List<PackedCharacter> Characters { get; set; } = new List<PackedCharacter>();

        public List<PackedParameter> Parameters { get; set; } = new List<PackedParameter>();
    }

    public class PackedConstant
    {
        /// <summary>The source constant.</summary>
        public Constant constant;

        public TemplConstant TemplProperty { get; set; }

        public string Label { get; set; }

        public ConstantTypes ValueType { get; set; }

        public string StringValue { get; set; }
    }

    public class PackedCharacter
    {
        public TemplCharacter TemplProperty { get; set; }

        public string Label { get; set; }

        public string StringValue { get; set; }
    }

    public class PackedParameter
    {
        public TemplParam TemplProperty { get; set; }

        public string Label { get; set; }

        public ValueTypes ValueType { get; set; }

        public string StringValue { get; set; }
    }

    /// <summary>
    /// An input or output of a packed block (the data of a copied jack).
    /// </summary>
    public class PackedConnectionPoint
    {
        public PackedConnectionPoint()
        {
        }

        public PackedConnectionPoint(PackedTag tag, CustomTemplProperty templ)
        {
            this.Tag = tag ?? throw new ArgumentNullException(nameof(tag));
            this.TemplProperty = templ ?? throw new ArgumentNullException(nameof(templ));
            this.Label = templ.Label;
            this.EntityKind = templ.Kind;
        }

        public PackedTag Tag { get; set; }

        public CustomTemplProperty TemplProperty { get; set; }

        public string Label { get; set; }

        public EntityKinds EntityKind { get; set; }
    }

    /// <summary>
    /// A link between two packed blocks (the data of a copied connector).
    /// </summary>
    public class PackedAssociation
    {
        /// <summary>The source link.</summary>
        public Association association;

        public PackedAssociation()
        {
        }

        public PackedAssociation(Association association, PackedTag source, TemplOutput srcOut, PackedTag destination, TemplInput dstIn, byte prepFlags, ushort qualityMask)
        {
            this.association = association;
            this.Source = source ?? throw new ArgumentNullException(nameof(source));
            this.SrcOut = srcOut ?? throw new ArgumentNullException(nameof(srcOut));
            this.SrcOutLabel = srcOut.Label;
            this.Destination = destination ?? throw new ArgumentNullException(nameof(destination));
            this.DstIn = dstIn ?? throw new ArgumentNullException(nameof(dstIn));
            this.DstInLabel = dstIn.Label;
            this.PrepFlags = prepFlags;
            this.QualityMask = qualityMask;
        }

        public PackedTag Source { get; set; }

        public TemplOutput SrcOut { get; set; }

        public string SrcOutLabel { get; set; }

        public PackedTag Destination { get; set; }

        public TemplInput DstIn { get; set; }

        public string DstInLabel { get; set; }

        public byte PrepFlags { get; set; }

        public ushort QualityMask { get; set; }
    }

    /// <summary>
    /// The output a copied jump carries.
    /// </summary>
    public class PackedJmpAssociation
    {
        public PackedJmpAssociation()
        {
        }

        public PackedJmpAssociation(PackedConnectionPoint connectionPoint)
        {
            this.ConnectionPoint = connectionPoint ?? throw new ArgumentNullException(nameof(connectionPoint));
        }

        public PackedConnectionPoint ConnectionPoint { get; set; }
    }

    /// <summary>
    /// Orders packed blocks by their execution order ("Comrarer" as the callers spell it).
    /// </summary>
    public class PackedTagOrderComrarer : IComparer<PackedTag>
    {
        public int Compare(PackedTag x, PackedTag y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            return x.Order.CompareTo(y.Order);
        }
    }
}
