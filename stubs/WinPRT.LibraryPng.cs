// Stand-in for the native WinPRT PNG component: a managed reader and writer of a PNG file's IHDR, tIME and tEXt
// chunks; every other chunk is kept as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WinPRT
{
    /// <summary>The chunks the library reads and writes; IHDR is 0.</summary>
    public enum Chunk
    {
        IHDR = 0,
        tIME = 1,
        tEXt = 2,
    }

    /// <summary>The metadata chunks of one PNG file.</summary>
    public sealed class LibraryPng
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly Encoding Latin1 = Encoding.Latin1;

        private readonly List<KeyValuePair<string, byte[]>> chunks = new List<KeyValuePair<string, byte[]>>();
        private readonly List<KeyValuePair<string, string>> keywords = new List<KeyValuePair<string, string>>();
        private int[] time;

        /// <summary>Reads the file's chunks; throws when it is not a PNG file.</summary>
        public LibraryPng(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < Signature.Length || !data.Take(Signature.Length).SequenceEqual(Signature))
            {
                throw new ArgumentException("Not a PNG file", "path");
            }
            int offset = Signature.Length;
            while (offset + 12 <= data.Length)
            {
                int length = ReadInt(data, offset);
                string type = Latin1.GetString(data, offset + 4, 4);
                byte[] body = new byte[length];
                Array.Copy(data, offset + 8, body, 0, length);
                offset += 12 + length;
                if (type == "tEXt")
                {
                    int zero = Array.IndexOf(body, (byte)0);
                    keywords.Add(new KeyValuePair<string, string>(Latin1.GetString(body, 0, zero), Latin1.GetString(body, zero + 1, body.Length - zero - 1)));
                }
                else if (type == "tIME")
                {
                    time = new int[] { (body[0] << 8) | body[1], body[2], body[3], body[4], body[5], body[6] };
                }
                else
                {
                    chunks.Add(new KeyValuePair<string, byte[]>(type, body));
                }
            }
        }

        /// <summary>All text keywords as "key¤value|key¤value".</summary>
        public string GetKeywords()
        {
            return string.Join("|", keywords.Select(k => k.Key + "¤" + k.Value));
        }

        /// <summary>Sets each "key¤value" of a '|'-separated list, replacing an earlier value of the key.</summary>
        public bool SetKeywords(string value)
        {
            foreach (string entry in value.Split('|'))
            {
                int separator = entry.IndexOf('¤');
                if (separator <= 0)
                {
                    continue;
                }
                string key = entry.Substring(0, separator);
                keywords.RemoveAll(k => k.Key == key);
                keywords.Add(new KeyValuePair<string, string>(key, entry.Substring(separator + 1)));
            }
            return true;
        }

        /// <summary>IHDR: {width, height, bit depth, colour type, compression, filter, interlace};
        /// tIME: {year, month, day, hour, minute, second}; null when absent.</summary>
        public object GetMetadata(int chunkId)
        {
            switch ((Chunk)chunkId)
            {
                case Chunk.IHDR:
                    byte[] ihdr = chunks.Where(c => c.Key == "IHDR").Select(c => c.Value).FirstOrDefault();
                    return ihdr == null ? null : new int[] { ReadInt(ihdr, 0), ReadInt(ihdr, 4), ihdr[8], ihdr[9], ihdr[10], ihdr[11], ihdr[12] };
                case Chunk.tIME:
                    return time == null ? null : (int[])time.Clone();
                default:
                    return null;
            }
        }

        /// <summary>Sets the tIME chunk; other chunks cannot be set.</summary>
        public bool SetMetadata(int chunkId, int[] data)
        {
            if ((Chunk)chunkId != Chunk.tIME || data == null || data.Length < 6)
            {
                return false;
            }
            time = data.Take(6).ToArray();
            return true;
        }

        /// <summary>Writes the file: IHDR, tIME, the tEXt chunks, then the other chunks in their order.</summary>
        public bool Save(string path)
        {
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(Signature, 0, Signature.Length);
                WriteChunk(output, chunks.First(c => c.Key == "IHDR"));
                if (time != null)
                {
                    WriteChunk(output, new KeyValuePair<string, byte[]>("tIME", new byte[] {
                        (byte)(time[0] >> 8), (byte)time[0], (byte)time[1], (byte)time[2], (byte)time[3], (byte)time[4], (byte)time[5] }));
                }
                foreach (KeyValuePair<string, string> keyword in keywords)
                {
                    WriteChunk(output, new KeyValuePair<string, byte[]>("tEXt", Latin1.GetBytes(keyword.Key + "\0" + keyword.Value)));
                }
                foreach (KeyValuePair<string, byte[]> chunk in chunks.Where(c => c.Key != "IHDR"))
                {
                    WriteChunk(output, chunk);
                }
                File.WriteAllBytes(path, output.ToArray());
            }
            return true;
        }

        public void Close()
        {
        }

        private static int ReadInt(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        private static void WriteChunk(Stream output, KeyValuePair<string, byte[]> chunk)
        {
            byte[] typeAndData = Latin1.GetBytes(chunk.Key).Concat(chunk.Value).ToArray();
            WriteInt(output, chunk.Value.Length);
            output.Write(typeAndData, 0, typeAndData.Length);
            WriteInt(output, (int)Crc32(typeAndData));
        }

        private static void WriteInt(Stream output, int value)
        {
            output.Write(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
