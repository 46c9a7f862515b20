/*
 * Builds a recording in memory as parallel lists of elapsed times and packets, then writes it to
 * disk in one go. Add appends a record and returns its index, and KeyFrame appends a placeholder
 * record and remembers which indices it must point at. Write first lays out every record to learn
 * its file offset, then fills each key frame with the offsets of its records. Last it writes the
 * header, holding key-frame times and offsets and the total size, followed by the records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LansaLin.Tests
{
    /// <summary>
    /// Writes a recorded lecture as the README lays it out: header, key-frame index, users, then
    /// records of elapsed milliseconds and one packet each.
    /// </summary>
    sealed class VodFile
    {
        readonly List<int> myTimes = new List<int>();
        readonly List<byte[]> myPackets = new List<byte[]>();
        readonly Dictionary<int, int[]> myKeyFrames = new Dictionary<int, int[]>();

        public int Add(int elapsed, byte[] packet)
        {
            myTimes.Add(elapsed);
            myPackets.Add(packet);
            return myPackets.Count - 1;
        }

        /// <summary>A key frame: a VOD_KEYFRAME record that points at the records that restore the state.</summary>
        public void KeyFrame(int elapsed, params int[] records)
        {
            // Null is a placeholder, and Write replaces it once the record offsets are known.
            myKeyFrames[Add(elapsed, null)] = records;
        }

        public static byte[] VodChat(PACKET.VOD_CHAT_CODE code, Action<PutBuffer> body)
        {
            var buf = new PutBuffer();
            buf.PutEnum(code);
            body(buf);
            return buf.ToByteArray(TOKEN_ID.VOD_CHAT);
        }

        public void Write(string path, string title, string teacher, int version = GLOBAL_CONST.VOD_VERSION)
        {
            // Built only to learn the header length: the zero offsets and size are fixed-width, so
            // the final header written below has the same length.
            byte[] header = Header(title, teacher, version, new uint[myKeyFrames.Count], 0);
            var positions = new List<uint>();
            long pos = header.Length;
            for (int i = 0; i < myPackets.Count; i++)
            {
                positions.Add((uint)pos);
                // Each record is a four-byte time plus its packet. A key-frame size must equal
                // what the loop below writes, or every later offset is wrong.
                pos += 4 + (myKeyFrames.ContainsKey(i) ? 5 + 2 + 4 + 4 * myKeyFrames[i].Length : myPackets[i].Length);
            }
            foreach (var kf in myKeyFrames)
            {
                var buf = new PutBuffer();
                buf.PutEnum(PACKET.TOKEN_VOD_KEYFRAME_ID.FILE_POSITIONS);
                buf.Put32(kf.Value.Length);
                foreach (int r in kf.Value)
                    buf.Put32(positions[r]);
                myPackets[kf.Key] = buf.ToByteArray(TOKEN_ID.VOD_KEYFRAME);
            }
            var file = new MemoryStream();
            // The key-frame offsets come from the same Keys enumeration that Header walks, so each
            // offset stays paired with its time.
            file.Write(Header(title, teacher, version, myKeyFrames.Keys.Select(k => positions[k]).ToArray(), (uint)pos));
            var w = new BinaryWriter(file);
            for (int i = 0; i < myPackets.Count; i++)
            {
                w.Write(myTimes[i]);
                w.Write(myPackets[i]);
            }
            File.WriteAllBytes(path, file.ToArray());
        }

        byte[] Header(string title, string teacher, int version, uint[] keyPositions, uint size)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            w.Write("LANSALIN_VOD");
            w.Write(version);
            w.Write(title);
            w.Write(teacher);
            w.Write(DateTime.Now.ToBinary());
            // The duration is the largest elapsed time, so Write needs at least one record, since
            // Max throws on an empty list.
            w.Write(myTimes.Max());
            w.Write(size);
            w.Write(keyPositions.Length);
            int k = 0;
            foreach (int r in myKeyFrames.Keys)
            {
                w.Write(myTimes[r]);
                w.Write(keyPositions[k++]);
            }
            // Two fixed users follow, each written as id, name and level byte.
            w.Write(2);
            w.Write(1u); w.Write("lee"); w.Write((byte)USER_LEVEL_CODE.TEACHER);
            w.Write(2u); w.Write("kim"); w.Write((byte)USER_LEVEL_CODE.STUDENT);
            return ms.ToArray();
        }
    }
}
