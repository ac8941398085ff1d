/*
 * Turns GG packet structs into wire bytes by reading their public instance fields through
 * reflection, and computes the login hash from a password and the server seed. Each nested struct
 * under Packets fixes a packet's field order and widths, and StructureToByteArray writes them out
 * without padding. Text is written with no length prefix or terminator, so any terminator has to
 * be its own byte field.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace GGPlugin
{
    /// <summary>
    /// The wire structures of the GG protocol and the helpers that write them: numbers are
    /// little-endian, strings are CP1250 text with no length, so a packet is as long as its text.
    /// </summary>
    public static class Misc
    {
        static readonly Encoding enc = Encoding.GetEncoding(1250);

        /// <summary>
        /// Writes the public fields in their declared order.
        /// </summary>
        public static byte[] StructureToByteArray(object obj)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            // GetFields returns fields in no guaranteed order, so sorting by metadata token keeps
            // the byte layout fixed from run to run.
            Array.Sort(fields, delegate(FieldInfo a, FieldInfo b) { return a.MetadataToken.CompareTo(b.MetadataToken); });
            foreach (FieldInfo f in fields)
            {
                object v = f.GetValue(obj);
                // A null string fails the is-test and writes nothing, and fields of any other
                // type, such as int, are skipped too.
                if (v is string)
                    bw.Write(enc.GetBytes((string)v));
                else if (v is uint)
                    bw.Write((uint)v);
                else if (v is ushort)
                    bw.Write((ushort)v);
                else if (v is byte)
                    bw.Write((byte)v);
            }
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// The GG 6.0 password hash for the seed the server sent.
        /// </summary>
        public static uint get_gg_login_hash(string pwd, uint seed)
        {
            uint x = 0, y = seed, z;
            foreach (byte c in enc.GetBytes(pwd))
            {
                // Only the low byte takes the new character; the upper bytes carry the previous
                // character's shifted value.
                x = (x & 0xffffff00) | c;
                y ^= x;
                y += x;
                x <<= 8;
                y ^= x;
                x <<= 8;
                y -= x;
                x <<= 8;
                y ^= x;
                z = y & 0x1f;
                // Rotates y left by z bits; when z is 0, C# masks the shift of 32 to 0, so y stays
                // unchanged.
                y = (y << (int)z) | (y >> (int)(32 - z));
            }
            return y;
        }

        public static class Packets
        {
            public struct gg_packet
            {
                public uint type;
                public uint length;
            }

            /// <summary>
            /// Serializes to 31 bytes: four uints, one byte, a uint, a ushort, a uint, a ushort,
            /// then two bytes.
            /// </summary>
            public struct gg_login60
            {
                public uint uin;
                public uint hash;
                public uint status;
                public uint version;
                public byte unknown1;
                public uint local_ip;
                public ushort local_port;
                public uint external_ip;
                public ushort external_port;
                public byte image_size;
                public byte unknown2;
            }

            public struct gg_new_status
            {
                public uint status;
                public string description;
                /// <summary>
                /// Written as one byte right after the description, since the description carries
                /// no terminator of its own.
                /// </summary>
                public byte desc_ending_zero;
            }

            public struct gg_add_notify
            {
                public uint uin;
                public byte type;
            }

            public struct gg_userlist_request
            {
                public byte type;
                public string request;
            }
        }
    }
}
