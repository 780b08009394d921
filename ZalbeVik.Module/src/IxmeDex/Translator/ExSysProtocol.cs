using System;
using System.IO;
using System.Text;

namespace IxmeDex.Translator
{
    // Framing and codes of the device protocol (described in ExSysApplication.cs). This file is
    // shared with the device stand-in (stubs/Device), which links it, so it uses nothing but the BCL.

    /// <summary> Control commands of ConfigCtrlCmd </summary>
    public enum CTRL_CMD_TP : byte
    {
        CTRL_COMMIT = 1,
        CTRL_ROLLBACK = 2,
    }

    /// <summary> File types of UploadFile / DownloadFile </summary>
    public enum FILE_TYPE : ushort
    {
        PRJ_1 = 1,
        DEV_KEY_5 = 5,
        LIC_6 = 6,
    }

    /// <summary> Trace (debug) mode of the device </summary>
    public enum TraceModeType : byte
    {
        NoneMode = 0,
        ManualMode = 1,
        RealtimeMode = 2,
        TagMode = 3,
        TimeMode = 4,
    }

    /// <summary> Kind of a frame </summary>
    public enum ExSysFrameKind : byte
    {
        Request = 0,
        Reply = 1,
        Push = 2,
    }

    /// <summary> Request, reply and push codes </summary>
    public enum ExSysCode : byte
    {
        Complete = 0x00,
        GetDeviceInfo = 0x01,
        GetProjectInfo = 0x02,
        GetLicenseInfo = 0x03,
        GetDeviceState = 0x04,
        TraceModeInfo = 0x05,
        TraceRealtimeOn = 0x06,
        TraceByTagOn = 0x07,
        TraceByTimeOn = 0x08,
        TraceOff = 0x09,
        TraceNextStep = 0x0A,
        TracePaused = 0x0B,
        TracePassTo = 0x0C,
        DeviceRestart = 0x0D,
        ConfigCtrlCmd = 0x0E,
        UploadFile = 0x0F,
        DownloadFile = 0x10,
        GetParameter = 0x11,
        SetParameter = 0x12,
        GetPrepConnection = 0x13,
        SetPrepConnection = 0x14,
        GetForcedCon = 0x15,
        SetForcedCon = 0x16,
        ResetForcedCon = 0x17,
        TraceLinker = 0x80,
        TraceTag = 0x81,
        Message = 0x82,
        Hello = 0x83,
        Error = 0xFF,
    }

    /// <summary> One frame: kind, sequence number, code and payload </summary>
    public class ExSysFrame
    {
        /// <summary> Largest accepted frame (a project file is the biggest payload) </summary>
        public const int MaxLength = 64 * 1024 * 1024;

        public ExSysFrameKind Kind;
        public ushort Seq;
        public ExSysCode Code;
        public byte[] Payload = Array.Empty<byte>();

        public ExSysFrame() { }

        public ExSysFrame(ExSysFrameKind kind, ushort seq, ExSysCode code, byte[] payload)
        {
            Kind = kind;
            Seq = seq;
            Code = code;
            Payload = payload ?? Array.Empty<byte>();
        }

        public byte[] ToBytes()
        {
            byte[] bytes = new byte[8 + Payload.Length];
            WriteUInt32(bytes, 0, (uint)(4 + Payload.Length));
            bytes[4] = (byte)Kind;
            bytes[5] = (byte)Seq;
            bytes[6] = (byte)(Seq >> 8);
            bytes[7] = (byte)Code;
            Buffer.BlockCopy(Payload, 0, bytes, 8, Payload.Length);
            return bytes;
        }

        /// <summary> Reads one frame; null when the stream ended cleanly before a frame began </summary>
        public static ExSysFrame Read(Stream stream)
        {
            byte[] head = new byte[8];
            if (!ReadAll(stream, head, 4, true))
                return null;
            uint length = (uint)(head[0] | head[1] << 8 | head[2] << 16 | head[3] << 24);
            if (length < 4 || length > MaxLength)
                throw new InvalidDataException($"Bad frame length {length}");
            ReadAll(stream, head, 4, false, 4);
            ExSysFrame frame = new ExSysFrame(
                (ExSysFrameKind)head[4], (ushort)(head[5] | head[6] << 8), (ExSysCode)head[7], new byte[length - 4]);
            ReadAll(stream, frame.Payload, frame.Payload.Length, false);
            return frame;
        }

        private static bool ReadAll(Stream stream, byte[] buffer, int count, bool eofAllowed, int offset = 0)
        {
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buffer, offset + done, count - done);
                if (n <= 0)
                {
                    if (done == 0 && eofAllowed)
                        return false;
                    throw new EndOfStreamException("The connection closed inside a frame");
                }
                done += n;
            }
            return true;
        }

        private static void WriteUInt32(byte[] b, int at, uint v)
        {
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
            b[at + 2] = (byte)(v >> 16);
            b[at + 3] = (byte)(v >> 24);
        }
    }

    /// <summary> Builds a little-endian payload </summary>
    public class ExSysWriter
    {
        private readonly MemoryStream ms = new MemoryStream();
        private readonly BinaryWriter w;

        public ExSysWriter() { w = new BinaryWriter(ms, Encoding.UTF8); }

        public ExSysWriter U8(byte v) { w.Write(v); return this; }
        public ExSysWriter U16(ushort v) { w.Write(v); return this; }
        public ExSysWriter I32(int v) { w.Write(v); return this; }
        public ExSysWriter U32(uint v) { w.Write(v); return this; }
        public ExSysWriter Guid(Guid v) { w.Write(v.ToByteArray()); return this; }

        /// <summary> u16 byte count, then UTF-8 </summary>
        public ExSysWriter Str(string v)
        {
            byte[] b = Encoding.UTF8.GetBytes(v ?? string.Empty);
            if (b.Length > ushort.MaxValue)
                throw new ArgumentException("String too long for the protocol");
            w.Write((ushort)b.Length);
            w.Write(b);
            return this;
        }

        /// <summary> A process value: u8 data type, then its text </summary>
        public ExSysWriter Value(byte dataType, string text) { return U8(dataType).Str(text); }

        /// <summary> u32 byte count, then the bytes </summary>
        public ExSysWriter Blob(byte[] v) { w.Write((uint)v.Length); w.Write(v); return this; }

        public byte[] ToArray() { w.Flush(); return ms.ToArray(); }
    }

    /// <summary> Reads a little-endian payload </summary>
    public class ExSysReader
    {
        private readonly BinaryReader r;

        public ExSysReader(byte[] payload) : this(new MemoryStream(payload ?? Array.Empty<byte>(), false)) { }
        public ExSysReader(Stream stream) { r = new BinaryReader(stream, Encoding.UTF8, true); }

        public byte U8() { return r.ReadByte(); }
        public ushort U16() { return r.ReadUInt16(); }
        public int I32() { return r.ReadInt32(); }
        public uint U32() { return r.ReadUInt32(); }
        public Guid Guid() { return new Guid(Exact(16)); }
        public string Str() { return Encoding.UTF8.GetString(Exact(U16())); }
        public byte[] Blob() { return Exact(checked((int)U32())); }

        private byte[] Exact(int count)
        {
            byte[] b = r.ReadBytes(count);
            if (b.Length != count)
                throw new EndOfStreamException("Payload too short");
            return b;
        }
    }
}
