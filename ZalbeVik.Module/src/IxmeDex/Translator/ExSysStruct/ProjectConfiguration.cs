using System;
using System.Collections.Generic;
using System.IO;

namespace IxmeDex.Translator.ExSysStruct
{
    /// <summary>
    /// The project as the device receives it (file type PRJ_1), little-endian:
    /// "ZVPJ", u16 format (1), guid UniqueId, u32 VersionId, str FileName,
    /// u16 tag count, per tag: u16 ID, u16 Order, i32 type number, str type label,
    ///   u8 parameter count, per parameter: u8 Num, u8 data type, str value;
    /// u16 link count, per link: u16 ID, u16 source tag ID, u16 destination tag ID, u8 PrepFlags,
    ///   u16 QualityMask, u8 data type.
    /// Strings are as in ExSysWriter.Str. This part is shared with the device stand-in;
    /// BinSerialize (ProjectConfiguration.Serialize.cs) builds it from a project's data.
    /// </summary>
    public partial class ProjectConfiguration
    {
        private const uint MAGIC = 0x4A50565A; // the bytes "ZVPJ"
        private const ushort FORMAT = 1;

        public class TagConfig
        {
            public ushort ID;
            public ushort Order;
            public int TypeNum;
            public string TypeLabel = string.Empty;
            public List<ParamConfig> Parameters = new List<ParamConfig>();
        }

        public class ParamConfig
        {
            public byte Num;
            public byte DataType;
            public string Value = string.Empty;
        }

        public class LinkConfig
        {
            public ushort ID;
            public ushort SourceTag;
            public ushort DestinationTag;
            public byte PrepFlags;
            public ushort QualityMask;
            public byte DataType;
        }

        public Guid UniqueId;
        public uint VersionId;
        public string FileName = string.Empty;
        public List<TagConfig> Tags = new List<TagConfig>();
        public List<LinkConfig> Links = new List<LinkConfig>();

        public void Write(Stream stream)
        {
            ExSysWriter w = new ExSysWriter().U32(MAGIC).U16(FORMAT).Guid(UniqueId).U32(VersionId).Str(FileName);
            w.U16(checked((ushort)Tags.Count));
            foreach (TagConfig t in Tags)
            {
                w.U16(t.ID).U16(t.Order).I32(t.TypeNum).Str(t.TypeLabel).U8(checked((byte)t.Parameters.Count));
                foreach (ParamConfig p in t.Parameters)
                    w.U8(p.Num).Value(p.DataType, p.Value);
            }
            w.U16(checked((ushort)Links.Count));
            foreach (LinkConfig l in Links)
                w.U16(l.ID).U16(l.SourceTag).U16(l.DestinationTag).U8(l.PrepFlags).U16(l.QualityMask).U8(l.DataType);
            byte[] bytes = w.ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary> Reads a project written by Write; throws InvalidDataException on a bad file </summary>
        public static ProjectConfiguration Read(Stream stream)
        {
            try
            {
                ExSysReader r = new ExSysReader(stream);
                if (r.U32() != MAGIC)
                    throw new InvalidDataException("Not a project file");
                ushort format = r.U16();
                if (format != FORMAT)
                    throw new InvalidDataException($"Unknown project format {format}");
                ProjectConfiguration cfg = new ProjectConfiguration { UniqueId = r.Guid(), VersionId = r.U32(), FileName = r.Str() };
                for (int i = r.U16(); i > 0; i--)
                {
                    TagConfig t = new TagConfig { ID = r.U16(), Order = r.U16(), TypeNum = r.I32(), TypeLabel = r.Str() };
                    for (int j = r.U8(); j > 0; j--)
                        t.Parameters.Add(new ParamConfig { Num = r.U8(), DataType = r.U8(), Value = r.Str() });
                    cfg.Tags.Add(t);
                }
                for (int i = r.U16(); i > 0; i--)
                    cfg.Links.Add(new LinkConfig { ID = r.U16(), SourceTag = r.U16(), DestinationTag = r.U16(), PrepFlags = r.U8(), QualityMask = r.U16(), DataType = r.U8() });
                return cfg;
            }
            catch (EndOfStreamException)
            {
                throw new InvalidDataException("Project file is truncated");
            }
        }
    }
}
