/*
 * Builds and parses frames made of a 20-byte big-endian header followed by key/value fields, where
 * each key and each value is ended by the two bytes 0xC0 0x80. Outgoing packets come from a
 * constructor or a factory, are filled by AddPayload appending encoded pairs to payload, and are
 * serialized by GetBytes, which first rebuilds headerBytes through ConstructHeader. Incoming bytes
 * pass through ExtractPackets, which cuts a buffer into whole frames, and then PacketFromBytes,
 * which decodes the header with ExtractHeader and splits the payload into payloadData. The lookup
 * methods search only payloadData.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace YahooPlugin
{
    public class YahooPacket
    {
        /// <summary>
        /// Only ever compared against zero: it becomes 1 once payload holds data. GetBytes and
        /// AddPayload copy payload only when it is nonzero.
        /// </summary>
        private int payLoadCount;
        /// <summary>
        /// Byte length of payload, written into header bytes 8-9. A payload longer than 65535 bytes
        /// wraps when cast to ushort.
        /// </summary>
        private ushort payLoadSize;
        private byte[] payload;
        public List<DataField> payloadData = new List<DataField>();
        private byte[] sessionID;
        /// <summary>
        /// ConstructHeader reads only serviceType, status and sessionID from this field. Its
        /// packetID and version never reach the wire.
        /// </summary>
        public YahooHeader header;
        /// <summary>
        /// GetBytes refills this through ConstructHeader on every call, so changes made to header
        /// after construction still reach the output.
        /// </summary>
        private byte[] headerBytes = new byte[20];

        
        /// <summary>
        /// The same sessionID array is stored in both header and the private field. The payload
        /// starts empty, so GetBytes on a fresh packet returns only the 20 header bytes.
        /// </summary>
        public YahooPacket(Enums.ServiceType stype, Enums.Status status, byte[] _sessionID)
        {
            this.header.status = status;
            this.header.serviceType = stype;
            this.header.version = Enums.Version.Fifteen;
            this.header.sessionID = this.sessionID = _sessionID;
            this.payLoadCount = 0;
            this.payLoadSize = 0;
        }

        /// <summary>
        /// Leaves header at its default with a null sessionID, so header must be set, as
        /// CreateVerifyPacket does, before GetBytes copies the session bytes.
        /// </summary>
        public YahooPacket()
        {
        }

        /// <summary>
        /// Walks a received buffer one frame at a time; buffer always holds the bytes from start
        /// onward, and its header gives the payload length. A frame whose declared length runs past
        /// the remaining bytes ends the loop, so a trailing partial frame is not returned. Example:
        /// 30 bytes whose header says length 6 yield one 26-byte packet, and the 4 bytes left over
        /// end the loop.
        /// </summary>
        public static List<YahooPacket> ExtractPackets(byte[] bytes)
        {
            List<YahooPacket> list = new List<YahooPacket>();
            YahooHeader yh;
            byte[] buffer = new byte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, buffer, 0, bytes.Length);
            int start = 0;
            while (bytes.Length - start >= 20)
            {
                yh = ExtractHeader(buffer);
                if (20 + yh.length > buffer.Length)
                {
                    break;
                }
                start += 20 + yh.length;
                byte[] dst = new byte[20 + yh.length];
                Buffer.BlockCopy(buffer, 0, dst, 0, dst.Length);
                list.Add(PacketFromBytes(dst));
                // Re-slices from the original array so the next ExtractHeader call finds the next
                // frame at offset 0.
                buffer = new byte[bytes.Length - start];
                Buffer.BlockCopy(bytes, start, buffer, 0, buffer.Length);
            }
            return list;
        }


        /// <summary>
        /// Returns the values of every field with this key in payload order, or an empty array when
        /// none match. Only a null key returns the one-element array holding "empty".
        /// </summary>
        public string[] GetDataFromMultipleField(string field)
        {
            List<DataField> list = this.payloadData.FindAll(s => s.Field == field);
            if (field==null)
            {
                return new string[] { "empty" };
            }
            else
            {
                string[] strArray = new string[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    strArray[i] = list[i].Data;
                }
                return strArray;
            }
        }

        public bool ContainsField(string field)
        {
            // String == is ordinal and case-sensitive, so keys must match exactly.
            if (this.payloadData.Find(s => s.Field == field) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns only the first matching field's value. A missing key gives the literal "empty",
        /// which can't be told apart from a field whose value is that text.
        /// </summary>
        public string GetDataFromField(string field)
        {
            DataField found = this.payloadData.Find(s => s.Field == field);
            if (found == null)
            {
                return "empty";
            }
            return found.Data;
        }

        /// <summary>
        /// Reads the header from offset 0 with the layout: bytes 0-3 tag, 5 version, 8-9 payload
        /// length, 10-11 service, 12-15 status, 16-19 session ID. Each multi-byte field is
        /// big-endian, so its bytes are reversed before BitConverter reads them in little-endian
        /// order.
        /// </summary>
        public static YahooHeader ExtractHeader(byte[] bytes)
        {
            YahooHeader header = new YahooHeader();            
            byte[] buffer = new byte[4];
            Buffer.BlockCopy(bytes, 0, buffer, 0, 4);
            header.packetID = Encoding.UTF8.GetString(buffer);
            // Only byte 5 is read as the version, matching ConstructHeader, which writes 0 at byte
            // 4 and 15 at byte 5.
            header.version = (Enums.Version)bytes[5];
            // Bytes 10 and 11 are passed swapped; for example, 00 57 gives 0x57, which is Auth.
            uint value = BitConverter.ToUInt16(new byte[] { bytes[11], bytes[10] }, 0);
            header.serviceType = (Enums.ServiceType)((int)value);
            value = BitConverter.ToUInt32(new byte[] { bytes[15], bytes[14], bytes[13], bytes[12] }, 0);
            header.status = (Enums.Status)((int)value);
            buffer = new byte[2];
            Buffer.BlockCopy(bytes, 8, buffer, 0, 2);
            byte swap = buffer[0];
            buffer[0] = buffer[1];
            buffer[1] = swap;
            header.length = BitConverter.ToUInt16(buffer, 0);
            buffer = new byte[4];
            Buffer.BlockCopy(bytes, 0x10, buffer, 0, 4);
            // The session ID stays as raw bytes in wire order, so ConstructHeader can copy it back
            // out unchanged.
            header.sessionID = buffer;
            return header;
        }

        /// <summary>
        /// Decodes one frame. The payload is split at each 0xC0 0x80 pair into segments, and these
        /// are decoded as UTF-8 and paired in order as key, value, key, value.
        /// </summary>
        public static YahooPacket PacketFromBytes(byte[] bytes)
        {
            YahooHeader header = ExtractHeader(bytes);
            YahooPacket packet = new YahooPacket(header.serviceType, header.status, header.sessionID);
            packet.header = header;
            // Clamps the payload to the bytes actually present: if the header claims 50 but only
            // 30 follow it, 30 are read.
            int length = Math.Min(header.length, bytes.Length - 20);
            if (length > 0)
            {
                byte[] buffer = new byte[length];
                packet.payLoadSize = (ushort)length;
                Buffer.BlockCopy(bytes, 20, buffer, 0, length);
                // Kept as the payload, so GetBytes writes the fields out again.
                packet.payload = buffer;
                packet.payLoadCount = 1;
                List<string> segments = new List<string>();
                StringBuilder builder = new StringBuilder();
                builder.Append("|");
                // Each byte is kept as decimal text between '|' separators, and the builder is
                // flushed into a segment at each 0xC0 0x80, while a 0xC0 not followed by 0x80
                // stays as data. The loop stops one byte early because it looks ahead at i + 1,
                // yet a payload ending in 0xC0 0x80 still has that last pair caught at i = length
                // - 2.
                for (int i = 0; i < (buffer.Length - 1); i++)
                {
                    if (buffer[i] == 0xc0)
                    {
                        if (buffer[i + 1] == 0x80)
                        {
                            i++;
                            segments.Add(builder.ToString());
                            builder.Remove(0, builder.Length);
                            builder.Append("|");
                        }
                        else
                        {
                            builder.Append(buffer[i] + "|");
                        }
                    }
                    else
                    {
                        builder.Append(buffer[i] + "|");
                    }
                }
                List<string> texts = new List<string>();
                List<byte[]> segmentBytes = new List<byte[]>();
                int index = 0;
                foreach (string segment in segments)
                {
                    // RemoveEmptyEntries drops the empty pieces around separators, so an empty
                    // value (segment "|") becomes a zero-length array and decodes to an empty
                    // string.
                    string[] values = segment.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                    byte[] segmentData = new byte[values.Length];
                    index = 0;
                    foreach (string value in values)
                    {
                        segmentData[index] = Convert.ToByte(value);
                        index++;
                    }
                    segmentBytes.Add(segmentData);
                }
                texts.Clear();
                foreach (byte[] segmentData in segmentBytes)
                {
                    texts.Add(Encoding.UTF8.GetString(segmentData));
                }
                // Pairs are taken two at a time, and an odd final segment has no partner and is
                // left out. Example: segments "1", "abc", "13", "1" give fields 1=abc and 13=1.
                for (index = 0; index < (texts.Count - 1); index += 2)
                {
                    packet.payloadData.Add(new DataField(texts[index], texts[index + 1]));
                }
            }
            return packet;
        }

        /// <summary>
        /// Built through the empty constructor, so payLoadCount and payLoadSize stay 0 and GetBytes
        /// returns only a 20-byte header with a zero session ID.
        /// </summary>
        public static YahooPacket CreateVerifyPacket()
        {
            YahooPacket packet = new YahooPacket();
            YahooHeader header = new YahooHeader();
            header.serviceType = Enums.ServiceType.Verify;
            header.version = Enums.Version.Fifteen;
            header.status = Enums.Status.Available;
            byte[] buffer = new byte[4];
            header.sessionID = buffer;
            packet.header = header;
            return packet;
        }

        public static YahooPacket CreateAuthPacket(string username)
        {
            // Zero session ID plus one field with key "1" holding the username.
            YahooPacket packet = new YahooPacket(Enums.ServiceType.Auth, Enums.Status.Available, new byte[4]);
            packet.AddPayload("1", username);
            return packet;
        }

        public byte[] GetBytes()
        {
            // Must run first, because the header carries payLoadSize and the current service,
            // status and session values.
            this.ConstructHeader();
            byte[] dst = new byte[20 + this.payLoadSize];
            Buffer.BlockCopy(this.headerBytes, 0, dst, 0, 20);
            if (this.payLoadCount > 0)
            {
                Buffer.BlockCopy(this.payload, 0, dst, 20, this.payload.Length);
            }
            return dst;
        }

        /// <summary>
        /// Bytes 4, 6 and 7 stay zero. Version is always Fifteen regardless of header.version, and
        /// the service code is widened to two bytes after the cast, so AddBuddy (0x83) goes out as
        /// 00 83.
        /// </summary>
        private void ConstructHeader()
        {
            byte[] buffer = new byte[20];
            byte[] bytes = Encoding.ASCII.GetBytes("YMSG");
            Buffer.BlockCopy(bytes, 0, buffer, 0, 4);
            buffer[4] = 0;
            buffer[5] = (byte)Enums.Version.Fifteen;
            bytes = BitConverter.GetBytes(this.payLoadSize);
            Array.Reverse(bytes);
            Buffer.BlockCopy(bytes, 0, buffer, 8, 2);
            bytes = BitConverter.GetBytes((short) ((byte) this.header.serviceType));
            Array.Reverse(bytes);
            Buffer.BlockCopy(bytes, 0, buffer, 10, 2);
            bytes = BitConverter.GetBytes((uint) this.header.status);
            Array.Reverse(bytes);
            Buffer.BlockCopy(bytes, 0, buffer, 12, 4);
            // header.sessionID must hold at least 4 bytes; only the first 4 are copied.
            Buffer.BlockCopy(this.header.sessionID, 0, buffer, 0x10, 4);
            this.headerBytes = buffer;
        }

        /// <summary>
        /// Encodes one pair as the key's UTF-8 bytes, 0xC0 0x80, the value's UTF-8 bytes, then 0xC0
        /// 0x80. Example: key "1" and value "ab" give 31 C0 80 61 62 C0 80, which is 7 bytes, the
        /// two byte counts plus 4.
        /// </summary>
        private byte[] ConstructPayload(string id, string data)
        {
            // Settings that were never set (yahoo.auth, yahoo.conf, ...) are read as null and
            // sent empty.
            data = data ?? string.Empty;
            int byteCount = Encoding.UTF8.GetByteCount(id);
            int dataCount = Encoding.UTF8.GetByteCount(data);
            byte[] dst = new byte[(dataCount + byteCount) + 4];
            Buffer.BlockCopy(Encoding.UTF8.GetBytes(id), 0, dst, 0, byteCount);
            dst[byteCount] = 0xc0;
            dst[byteCount + 1] = 0x80;
            Buffer.BlockCopy(Encoding.UTF8.GetBytes(data), 0, dst, byteCount + 2, dataCount);
            dst[(byteCount + 2) + dataCount] = 0xc0;
            dst[(byteCount + 3) + dataCount] = 0x80;
            return dst;
        }

        /// <summary>
        /// Appends the encoded pair after any existing fields by building a new array, so fields
        /// keep the order they were added in. payloadData is not updated here, so the lookup
        /// methods do not see fields added this way.
        /// </summary>
        public void AddPayload(string id, string data)
        {
            byte[] src = this.ConstructPayload(id, data);
            int size = 0;
            if (this.payLoadCount == 0)
            {
                size = src.Length;
            }
            else
            {
                size = this.payload.Length + src.Length;
            }
            byte[] dst = new byte[size];
            if (this.payLoadCount != 0)
            {
                Buffer.BlockCopy(this.payload, 0, dst, 0, this.payload.Length);
                Buffer.BlockCopy(src, 0, dst, this.payload.Length, src.Length);
            }
            else
            {
                Buffer.BlockCopy(src, 0, dst, 0, src.Length);
                this.payLoadCount++;
            }
            this.payload = dst;
            this.payLoadSize = (ushort) this.payload.Length;
        }
    }
}
