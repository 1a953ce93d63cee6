// Working replacement for the outside RawPacket library: a packet is a list of typed properties,
// encoded one after another as the type (4 bytes), the length (4 bytes) and the value's bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RawPacket
{
    /// <summary>Property types; the numbers are those of ServerClientCommon.PacketVar.</summary>
    public enum PktDefines
    {
        PktDefGenericType_Action = 0,
        PktDefGenericType_SWID = 1,
        PktDefGenericType_SWIDList = 2,
        PktDefGenericType_Result = 3,
        PktDefGenericType_License = 4,
        PktDefGenericType_Tag = 5,
    }

    public class Property
    {
        internal readonly int Type;
        public readonly byte[] Data;

        public Property(int type, int value)
        {
            Type = type;
            Data = BitConverter.GetBytes(value);
        }

        public Property(int type, string value)
        {
            Type = type;
            Data = Encoding.UTF8.GetBytes(value);
        }

        public Property(int type, byte[] bytes, int offset, int length)
        {
            Type = type;
            Data = new byte[length];
            Array.Copy(bytes, offset, Data, 0, length);
        }

        public int ValueInt
        {
            get { return BitConverter.ToInt32(Data, 0); }
        }

        public string ValueString
        {
            get { return Encoding.UTF8.GetString(Data); }
        }
    }

    public class RawPacket
    {
        readonly List<Property> _properties = new List<Property>();

        public RawPacket()
        {
        }

        /// <summary>Decodes a packet from its bytes.</summary>
        public RawPacket(byte[] data)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                while (reader.BaseStream.Position < data.Length)
                {
                    int type = reader.ReadInt32();
                    byte[] value = reader.ReadBytes(reader.ReadInt32());
                    _properties.Add(new Property(type, value, 0, value.Length));
                }
            }
        }

        public void Add(Property property)
        {
            _properties.Add(property);
        }

        /// <summary>The first property of the type, or null.</summary>
        public Property GetType(int type)
        {
            return _properties.Find(p => p.Type == type);
        }

        /// <summary>The encoded packet.</summary>
        public byte[] Data
        {
            get
            {
                MemoryStream stream = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    foreach (Property p in _properties)
                    {
                        writer.Write(p.Type);
                        writer.Write(p.Data.Length);
                        writer.Write(p.Data);
                    }
                }
                return stream.ToArray();
            }
        }

        public uint DataLen
        {
            get
            {
                // Each property takes its type and length (4 bytes each) and its value's bytes.
                uint length = 0;
                foreach (Property p in _properties)
                    length += 8 + (uint)p.Data.Length;
                return length;
            }
        }
    }
}
