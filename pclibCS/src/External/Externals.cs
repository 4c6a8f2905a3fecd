/*
 * Computes a file's CRC-32 with a 256-entry lookup table, built once before the class is first
 * used. The file is read in 64 KB blocks, so memory use stays fixed whatever the file's size.
 */
using System.IO;

namespace pclibCS.External
{
    public static class Externals
    {
        static readonly uint[] _table = CreateTable();

        static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>
        /// Standard CRC-32 (IEEE 802.3, as zip uses) of the file's bytes.
        /// </summary>
        public static uint CalcCRC32(string path)
        {
            // The CRC starts at all ones and is inverted at the end, so an empty file gives
            // 0xFFFFFFFF ^ 0xFFFFFFFF = 0.
            uint crc = 0xFFFFFFFF;
            var buf = new byte[65536];
            using (var fs = File.OpenRead(path))
            {
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    for (int i = 0; i < n; i++)
                        crc = _table[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
