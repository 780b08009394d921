using IxmeDex.DbAccess;
using System;
using System.IO;
using System.Linq;

namespace IxmeDex.Translator.ExSysStruct
{
    public partial class ProjectConfiguration
    {
        /// <summary>
        /// The project as the device receives it: the main chain's tags in execution order with
        /// their parameters, and its links. The stream is left at its end.
        /// </summary>
        public static Stream BinSerialize(Guid uniqueId, uint versionId, string fileName, DataRepository data)
        {
            ProjectConfiguration cfg = new ProjectConfiguration { UniqueId = uniqueId, VersionId = versionId, FileName = fileName ?? string.Empty };
            LogicChain chain = data.MainChain;
            foreach (GenericTag tag in chain.Tags.OrderBy(t => t.Order))
            {
                TagConfig t = new TagConfig
                {
                    ID = tag.ID,
                    Order = tag.Order,
                    TypeNum = tag.UnitType.Num,
                    TypeLabel = tag.UnitType.Label,
                };
                foreach (Parameter p in chain.Parameters.Where(p => tag.Equals(p.Tag) && p.Value != null))
                    t.Parameters.Add(new ParamConfig { Num = (byte)p.TemplProperty.Num, DataType = (byte)p.Value.DataType, Value = Convert.ToString(p.Value) });
                cfg.Tags.Add(t);
            }
            foreach (Association a in chain.Associations)
            {
                cfg.Links.Add(new LinkConfig
                {
                    ID = a.ID,
                    SourceTag = a.Source.ID,
                    DestinationTag = a.Destination.ID,
                    PrepFlags = a.PrepFlags,
                    QualityMask = a.QualityMask,
                    // A link stands in for the parameter its input excludes, so it has that type.
                    DataType = (byte)(a.DstIn?.ExcludedParam?.ParamType?.ValueType ?? default(ValueTypes)),
                });
            }
            MemoryStream stream = new MemoryStream();
            cfg.Write(stream);
            return stream;
        }
    }
}
