/*
 * Builds a QR code module matrix, versions 1 to 4, from ASCII text in byte mode. GenerateMatrix
 * picks a version from the text length through GetVersionInfo and packs mode, length, data and
 * padding into codewords. It appends Reed-Solomon error correction from CalcReedSolomon, which
 * works over GF(256) tables the static constructor builds once. It then draws the fixed patterns
 * into a nullable grid, where null marks a cell free for data. For each of eight masks it copies
 * that grid, writes format bits and masked data, and scores the result with LostPoints. The lowest
 * score wins, and a light quiet-zone border is added.
 */
using System;
using System.Collections.Generic;

namespace SchoolBellSystem
{
    public static class SimpleQrCode
    {
        // GF(2^8) Arithmetic
        private static readonly byte[] Exp = new byte[512];
        private static readonly byte[] Log = new byte[256];

        /// <summary>
        /// Fills the tables by repeated doubling in GF(2^8). When a shift carries into bit 8, XOR
        /// with 0x11d, the QR field polynomial x^8+x^4+x^3+x^2+1, brings x back into 1..255.
        /// </summary>
        static SimpleQrCode()
        {
            int x = 1;
            for (int i = 0; i < 255; i++)
            {
                Exp[i] = (byte)x;
                Exp[i + 255] = (byte)x;
                Log[x] = (byte)i;
                x <<= 1;
                if ((x & 0x100) != 0) x ^= 0x11d;
            }
            // Log[0] has no real logarithm, and this value is never used for multiplication
            // because GfMul returns 0 first for a zero operand.
            Log[0] = 0;
        }

        private static byte GfMul(byte a, byte b)
        {
            if (a == 0 || b == 0) return 0;
            return Exp[Log[a] + Log[b]];
        }

        /// <summary>
        /// Returns the ecCount remainder bytes of data divided by the generator polynomial, highest
        /// coefficient first, so they can be appended directly after the data bytes.
        /// </summary>
        private static byte[] CalcReedSolomon(byte[] data, int ecCount)
        {
            // Builds the generator as the product of (x + α^i) for i in 0..ecCount-1. Each pass
            // multiplies the current polynomial by one factor in place, walking j downward so
            // gen[j-1] is still the old coefficient when it is read.
            byte[] gen = new byte[ecCount + 1];
            gen[0] = 1;
            for (int i = 0; i < ecCount; i++)
            {
                byte ri = Exp[i];
                for (int j = i + 1; j >= 1; j--)
                {
                    gen[j] = (byte)(gen[j] ^ GfMul(gen[j - 1], ri));
                }
            }

            // Polynomial long division as a shift register: res[0] is the leading remainder term.
            // XOR with the next data byte gives the factor, and the remainder shifts left while
            // subtracting factor times the generator.
            byte[] res = new byte[ecCount];
            for (int i = 0; i < data.Length; i++)
            {
                byte b = (byte)(data[i] ^ res[0]);
                for (int j = 0; j < ecCount - 1; j++)
                {
                    res[j] = (byte)(res[j + 1] ^ GfMul(gen[j + 1], b));
                }
                res[ecCount - 1] = GfMul(gen[ecCount], b);
            }
            return res;
        }

        /// <summary>
        /// bits counts the 4-bit mode and 8-bit length headers plus 8 per byte. For example, 20
        /// characters give 172 bits, rounded up to 22 bytes, which selects version 2 with 28 data
        /// and 16 correction codewords. alignPos lists the alignment-pattern centre coordinates,
        /// and version 1 has none.
        /// </summary>
        private static void GetVersionInfo(int textLen, out int version, out int dataCodewords, out int ecCodewords, out int[] alignPos)
        {
            int bits = 12 + textLen * 8;
            int reqBytes = (bits + 7) / 8;

            if (reqBytes <= 16)
            {
                version = 1;
                dataCodewords = 16;
                ecCodewords = 10;
                alignPos = new int[0];
            }
            else if (reqBytes <= 28)
            {
                version = 2;
                dataCodewords = 28;
                ecCodewords = 16;
                alignPos = new int[] { 6, 18 };
            }
            else if (reqBytes <= 44)
            {
                version = 3;
                dataCodewords = 44;
                ecCodewords = 26;
                alignPos = new int[] { 6, 22 };
            }
            else
            {
                version = 4;
                dataCodewords = 64;
                ecCodewords = 36;
                alignPos = new int[] { 6, 26 };
            }
        }

        public static bool[,] GenerateMatrix(string text, int quietZone = 4)
        {
            if (text == null) text = "";
            byte[] textBytes = System.Text.Encoding.ASCII.GetBytes(text);

            int version, dataCodewords, ecCodewords;
            int[] alignPos;
            GetVersionInfo(textBytes.Length, out version, out dataCodewords, out ecCodewords, out alignPos);

            // Each version adds 4 modules per side, so version 1 is 21 by 21 and version 4 is 33
            // by 33.
            int size = version * 4 + 17;

            // 1. Build Data Bitstream
            List<bool> bits = new List<bool>();
            // Mode Indicator (Byte Mode: 0100)
            bits.Add(false); bits.Add(true); bits.Add(false); bits.Add(false);
            // Length Indicator (8 bits)
            for (int i = 7; i >= 0; i--) bits.Add(((textBytes.Length >> i) & 1) != 0);
            // Data
            for (int i = 0; i < textBytes.Length; i++)
            {
                byte b = textBytes[i];
                for (int j = 7; j >= 0; j--) bits.Add(((b >> j) & 1) != 0);
            }
            // Terminator
            int maxBits = dataCodewords * 8;
            // Up to four zero terminator bits, fewer if the data already fills all but a few bits
            // of capacity, then zero bits to the next byte boundary.
            int termLen = Math.Min(4, maxBits - bits.Count);
            for (int i = 0; i < termLen; i++) bits.Add(false);
            while (bits.Count % 8 != 0) bits.Add(false);
            // Pad codewords
            byte[] pads = { 0xEC, 0x11 };
            // Remaining capacity is filled with the alternating pad bytes 0xEC and 0x11.
            int padIdx = 0;
            while (bits.Count < maxBits)
            {
                byte b = pads[padIdx % 2]; padIdx++;
                for (int j = 7; j >= 0; j--) bits.Add(((b >> j) & 1) != 0);
            }

            // 2. Generate Error Correction Codes (Handling Block Interleaving for Version 4)
            byte[] dataArr = new byte[dataCodewords];
            // Packs the bit list back into bytes, most significant bit first.
            for (int i = 0; i < dataCodewords; i++)
            {
                byte val = 0;
                for (int j = 0; j < 8; j++) if (bits[i * 8 + j]) val |= (byte)(1 << (7 - j));
                dataArr[i] = val;
            }

            byte[] ecc;

            // For version 4 the 36 correction bytes come from two blocks of 18 each.
            byte[] codewords = new byte[dataCodewords + (version == 4 ? 36 : ecCodewords)];

            // Version 4 splits the 64 data bytes into two 32-byte blocks, each with its own 18
            // correction bytes. Data is interleaved byte by byte (block 1 byte 0, block 2 byte 0,
            // ...), then the correction bytes are interleaved the same way from index 64.
            if (version == 4)
            {
                byte[] block1 = new byte[32];
                byte[] block2 = new byte[32];
                Array.Copy(dataArr, 0, block1, 0, 32);
                Array.Copy(dataArr, 32, block2, 0, 32);

                byte[] ecc1 = CalcReedSolomon(block1, 18);
                byte[] ecc2 = CalcReedSolomon(block2, 18);

                for (int i = 0; i < 32; i++)
                {
                    codewords[i * 2] = dataArr[i];
                    codewords[i * 2 + 1] = dataArr[i + 32];
                }
                for (int i = 0; i < 18; i++)
                {
                    codewords[64 + i * 2] = ecc1[i];
                    codewords[64 + i * 2 + 1] = ecc2[i];
                }
            }
            else
            {
                ecc = CalcReedSolomon(dataArr, ecCodewords);
                Array.Copy(dataArr, 0, codewords, 0, dataCodewords);
                Array.Copy(ecc, 0, codewords, dataCodewords, ecc.Length);
            }

            // 3. Draw Functions & Fixed Patterns
            bool?[,] modules = new bool?[size, size];

            // Top-Left
            DrawProbe(modules, size, 0, 0);
            // Bottom-Left
            DrawProbe(modules, size, size - 7, 0);
            // Top-Right
            DrawProbe(modules, size, 0, size - 7);

            // Alignment patterns
            if (alignPos.Length > 0)
            {
                // Every pair of listed coordinates is a candidate centre. Centres already set by a
                // finder are skipped: for version 2, (6,6), (6,18) and (18,6) fall inside finders,
                // so only (18,18) is drawn.
                for (int i = 0; i < alignPos.Length; i++)
                {
                    for (int j = 0; j < alignPos.Length; j++)
                    {
                        int r = alignPos[i];
                        int c = alignPos[j];
                        if (modules[r, c] != null) continue;
                        for (int dr = -2; dr <= 2; dr++)
                        {
                            for (int dc = -2; dc <= 2; dc++)
                            {
                                bool isEdge = (Math.Abs(dr) == 2 || Math.Abs(dc) == 2);
                                bool centerDot = (dr == 0 && dc == 0);
                                modules[r + dr, c + dc] = isEdge || centerDot;
                            }
                        }
                    }
                }
            }

            // Timing patterns
            for (int i = 8; i < size - 8; i++)
            {
                // Timing patterns alternate starting dark on even indices and fill only null
                // cells, so alignment patterns crossing row or column 6 keep their modules.
                if (modules[i, 6] == null) modules[i, 6] = (i % 2 == 0);
            }
            for (int i = 8; i < size - 8; i++)
            {
                if (modules[6, i] == null) modules[6, i] = (i % 2 == 0);
            }

            // Dark module
            modules[4 * version + 9, 8] = true;

            // Format Info
            for (int i = 0; i < 15; i++)
            {
                // L1
                if (i < 6) modules[i, 8] = false;
                else if (i < 8) modules[i + 1, 8] = false;
                else modules[size - 15 + i, 8] = false;

                // L2
                if (i < 8) modules[8, size - i - 1] = false;
                else if (i < 9) modules[8, 15 - i] = false;
                else modules[8, 15 - i - 1] = false;
            }

            // 4. Data Masking & Choosing Best Mask Pattern
            int bestPattern = 0;
            int bestScore = int.MaxValue;
            bool[,] bestMatrix = null;

            // Each mask starts from a fresh copy of the fixed patterns, with null cells read as
            // false. Because the comparison is strict, ties keep the lower mask number.
            for (int maskPattern = 0; maskPattern < 8; maskPattern++)
            {
                bool[,] matrixToEval = new bool[size, size];
                for (int r = 0; r < size; r++)
                {
                    for (int c = 0; c < size; c++)
                    {
                        if (modules[r, c] != null) matrixToEval[r, c] = modules[r, c].Value;
                    }
                }
                ApplyTypeInfo(matrixToEval, size, 0, maskPattern);
                MapData(matrixToEval, modules, size, codewords, maskPattern);

                int score = LostPoints(matrixToEval, size);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestPattern = maskPattern;
                    bestMatrix = matrixToEval;
                }
            }

            // Add Quiet Zone border
            if (quietZone <= 0) return bestMatrix;

            // The border is left false (light). For example, 21 modules with the default 4 gives
            // 29.
            int totalSize = size + quietZone * 2;
            bool[,] withQuiet = new bool[totalSize, totalSize];
            for (int r = 0; r < size; r++)
            {
                for (int c = 0; c < size; c++)
                {
                    withQuiet[r + quietZone, c + quietZone] = bestMatrix[r, c];
                }
            }
            return withQuiet;
        }

        /// <summary>
        /// Draws a 7 by 7 finder at (row, col) with a ring of light separator cells at offsets -1
        /// and 7, clipping cells that fall outside the grid. The outer square and the 3 by 3 centre
        /// are dark, and the ring between them is light.
        /// </summary>
        private static void DrawProbe(bool?[,] modules, int size, int row, int col)
        {
            for (int dr = -1; dr <= 7; dr++)
            {
                if (row + dr < 0 || row + dr >= size) continue;
                for (int dc = -1; dc <= 7; dc++)
                {
                    if (col + dc < 0 || col + dc >= size) continue;
                    bool isEdge = (0 <= dr && dr <= 6) && (dc == 0 || dc == 6) ||
                                  (0 <= dc && dc <= 6) && (dr == 0 || dr == 6);
                    bool isCenter = (2 <= dr && dr <= 4 && 2 <= dc && dc <= 4);
                    if (isEdge || isCenter)
                    {
                        modules[row + dr, col + dc] = true;
                    }
                    else
                    {
                        modules[row + dr, col + dc] = false;
                    }
                }
            }
        }

        private static void ApplyTypeInfo(bool[,] mat, int size, int ecLevel, int maskPattern)
        {
            // The 5 format bits are the level value in bits 3-4 and the mask in bits 0-2. The
            // 15-bit code is written bit 0 first down column 8, and again along row 8 from the
            // right edge.
            int typeData = (ecLevel << 3) | maskPattern;
            int bch = BchTypeInfo(typeData);

            for (int i = 0; i < 15; i++)
            {
                bool mod = ((bch >> i) & 1) == 1;
                if (i < 6) mat[i, 8] = mod;
                else if (i < 8) mat[i + 1, 8] = mod;
                else mat[size - 15 + i, 8] = mod;
            }
            for (int i = 0; i < 15; i++)
            {
                bool mod = ((bch >> i) & 1) == 1;
                if (i < 8) mat[8, size - i - 1] = mod;
                else if (i < 9) mat[8, 15 - i] = mod;
                else mat[8, 15 - i - 1] = mod;
            }
            mat[size - 8, 8] = true;
        }

        /// <summary>
        /// Appends the 10-bit BCH remainder of data times 2^10 modulo the generator 0x537, then
        /// XORs with the format mask 0x5412. For example, data 0 leaves d at 0, since BchDigit(0) -
        /// 11 is negative, and returns 0x5412.
        /// </summary>
        private static int BchTypeInfo(int data)
        {
            int d = data << 10;
            while (BchDigit(d) - BchDigit(0x537) >= 0)
            {
                d ^= 0x537 << (BchDigit(d) - BchDigit(0x537));
            }
            return ((data << 10) | d) ^ 0x5412;
        }

        /// <summary>
        /// Bit length of data: 0x537 gives 11, and 0 gives 0.
        /// </summary>
        private static int BchDigit(int data)
        {
            int digit = 0;
            while (data != 0) { digit++; data >>= 1; }
            return digit;
        }

        /// <summary>
        /// r is the row and c the column, and true means the data bit is inverted. A mask outside
        /// 0..7 inverts nothing.
        /// </summary>
        private static bool MaskFunc(int mask, int r, int c)
        {
            switch (mask)
            {
                case 0: return (r + c) % 2 == 0;
                case 1: return r % 2 == 0;
                case 2: return c % 3 == 0;
                case 3: return (r + c) % 3 == 0;
                case 4: return (r / 2 + c / 3) % 2 == 0;
                case 5: return ((r * c) % 2 + (r * c) % 3) == 0;
                case 6: return (((r * c) % 2 + (r * c) % 3) % 2) == 0;
                case 7: return (((r + c) % 2 + (r * c) % 3) % 2) == 0;
            }
            return false;
        }

        /// <summary>
        /// Fills every null cell of modules in the QR zigzag: column pairs from the right edge
        /// leftward, right column first, moving up, then down, alternating. Bits are read most
        /// significant first, and cells beyond the data get 0 before masking.
        /// </summary>
        private static void MapData(bool[,] mat, bool?[,] modules, int size, byte[] data, int mask)
        {
            int inc = -1;
            int row = size - 1;
            int bitIndex = 7;
            int byteIndex = 0;

            for (int col = size - 1; col > 0; col -= 2)
            {
                // At or left of column 6 the pair shifts one left so the vertical timing column is
                // never used. For size 21 the pairs run 20/19 ... 8/7, then 5/4, 3/2, 1/0.
                int c0 = (col <= 6) ? col - 1 : col;
                int[] cols = { c0, c0 - 1 };

                while (true)
                {
                    foreach (int c in cols)
                    {
                        if (modules[row, c] == null)
                        {
                            bool bit = false;
                            if (byteIndex < data.Length)
                            {
                                bit = ((data[byteIndex] >> bitIndex) & 1) == 1;
                            }

                            if (MaskFunc(mask, row, c)) bit = !bit;

                            mat[row, c] = bit;
                            bitIndex--;
                            if (bitIndex == -1)
                            {
                                byteIndex++;
                                bitIndex = 7;
                            }
                        }
                    }

                    row += inc;
                    if (row < 0 || size <= row)
                    {
                        // Steps back onto the last valid row and reverses, so the next column pair
                        // starts at that same edge row.
                        row -= inc;
                        inc = -inc;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Scores only runs of five or more same-coloured modules in rows and columns: 3 points for
        /// a run of 5 plus 1 per extra module, so a run of 7 costs 5.
        /// </summary>
        private static int LostPoints(bool[,] m, int size)
        {
            int points = 0;
            // Horizontal
            for (int r = 0; r < size; r++)
            {
                int colorCount = 1;
                for (int c = 1; c < size; c++)
                {
                    if (m[r, c] == m[r, c - 1])
                        colorCount++;
                    else
                    {
                        if (colorCount >= 5) points += 3 + (colorCount - 5);
                        colorCount = 1;
                    }
                }
                // Scores the run still open at the end of the row, which the loop body never
                // closes.
                if (colorCount >= 5) points += 3 + (colorCount - 5);
            }
            // Vertical
            for (int c = 0; c < size; c++)
            {
                int colorCount = 1;
                for (int r = 1; r < size; r++)
                {
                    if (m[r, c] == m[r - 1, c])
                        colorCount++;
                    else
                    {
                        if (colorCount >= 5) points += 3 + (colorCount - 5);
                        colorCount = 1;
                    }
                }
                if (colorCount >= 5) points += 3 + (colorCount - 5);
            }
            return points;
        }
    }
}
