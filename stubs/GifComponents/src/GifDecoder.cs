// Stands in for Gif.Components (the NGif library, not served on NuGet): GifDecoder reads a GIF file and
// gives its frames as whole System.Drawing pictures — LZW-decoded, de-interlaced, drawn over the previous
// frame according to each frame's disposal method and transparent colour. Only the members the add-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Gif.Components
{
    public class GifDecoder
    {
        public const int STATUS_OK = 0;
        public const int STATUS_FORMAT_ERROR = 1;
        public const int STATUS_OPEN_ERROR = 2;

        private readonly List<Bitmap> _frames = new List<Bitmap>();
        private readonly List<int> _delays = new List<int>();
        private byte[] _data;
        private int _pos;
        private int _width, _height, _loopCount = 1;
        private int[] _globalTable;
        private int _backgroundIndex;

        /// <summary>Reads all frames of a GIF file; 0 = ok, 1 = not a GIF, 2 = cannot open.</summary>
        public int Read(string name)
        {
            try
            {
                _data = File.ReadAllBytes(name);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return STATUS_OPEN_ERROR;
            }
            try
            {
                return Decode();
            }
            catch (IndexOutOfRangeException)
            {
                return _frames.Count > 0 ? STATUS_OK : STATUS_FORMAT_ERROR;
            }
        }

        public int GetFrameCount() => _frames.Count;

        /// <summary>Frame n (0-based) as a whole picture, or null.</summary>
        public Image GetFrame(int n) => n >= 0 && n < _frames.Count ? _frames[n] : null;

        /// <summary>Delay of frame n in milliseconds.</summary>
        public int GetDelay(int n) => n >= 0 && n < _delays.Count ? _delays[n] : -1;

        public int GetLoopCount() => _loopCount;

        public Size GetFrameSize() => new Size(_width, _height);

        private int Decode()
        {
            if (_data.Length < 13 || _data[0] != 'G' || _data[1] != 'I' || _data[2] != 'F') return STATUS_FORMAT_ERROR;
            _pos = 6;
            _width = Short();
            _height = Short();
            int flags = _data[_pos++];
            _backgroundIndex = _data[_pos++];
            _pos++;
            if ((flags & 0x80) != 0) _globalTable = ColorTable(2 << (flags & 7));
            var canvas = new int[_width * _height];
            int disposal = 0, transparent = -1, delay = 0;
            int[] before = null;
            (int x, int y, int w, int h) last = (0, 0, 0, 0);
            int lastDisposal = 0;
            while (_pos < _data.Length)
            {
                int block = _data[_pos++];
                if (block == 0x3B) break;
                if (block == 0x21)
                {
                    int label = _data[_pos++];
                    if (label == 0xF9)
                    {
                        _pos++;
                        int f = _data[_pos++];
                        disposal = (f >> 2) & 7;
                        delay = Short() * 10;
                        int t = _data[_pos++];
                        transparent = (f & 1) != 0 ? t : -1;
                        SkipBlocks();
                    }
                    else if (label == 0xFF)
                    {
                        int size = _data[_pos];
                        string app = System.Text.Encoding.ASCII.GetString(_data, _pos + 1, Math.Min(11, size));
                        _pos += 1 + size;
                        if (app == "NETSCAPE2.0" && _data[_pos] >= 3 && _data[_pos + 1] == 1) _loopCount = _data[_pos + 2] | (_data[_pos + 3] << 8);
                        SkipBlocks();
                    }
                    else
                    {
                        SkipBlocks();
                    }
                    continue;
                }
                // An unknown block byte ends decoding here and counts as success once a frame
                // exists; the library's decoder skips a zero byte and gives STATUS_FORMAT_ERROR
                // for any other unknown byte.
                if (block != 0x2C) return _frames.Count > 0 ? STATUS_OK : STATUS_FORMAT_ERROR;
                // Undo the previous frame as its disposal method says, before drawing this one.
                if (lastDisposal == 2) Clear(canvas, last);
                else if (lastDisposal == 3 && before != null) Array.Copy(before, canvas, canvas.Length);
                int ix = Short(), iy = Short(), iw = Short(), ih = Short();
                int iflags = _data[_pos++];
                int[] table = (iflags & 0x80) != 0 ? ColorTable(2 << (iflags & 7)) : _globalTable;
                if (table == null) return STATUS_FORMAT_ERROR;
                byte[] indices = Lzw(iw * ih);
                before = disposal == 3 ? (int[])canvas.Clone() : null;
                bool interlaced = (iflags & 0x40) != 0;
                for (int row = 0; row < ih; row++)
                {
                    int y = iy + (interlaced ? InterlacedRow(row, ih) : row);
                    if (y < 0 || y >= _height) continue;
                    for (int col = 0; col < iw; col++)
                    {
                        int x = ix + col;
                        int index = indices[row * iw + col];
                        if (x < 0 || x >= _width || index == transparent || index >= table.Length) continue;
                        canvas[y * _width + x] = table[index];
                    }
                }
                _frames.Add(ToBitmap(canvas));
                _delays.Add(delay);
                last = (ix, iy, iw, ih);
                lastDisposal = disposal;
                disposal = 0;
                transparent = -1;
                delay = 0;
            }
            return _frames.Count > 0 ? STATUS_OK : STATUS_FORMAT_ERROR;
        }

        /// <summary>
        /// Disposal 2 always clears the old frame's rectangle to transparent black here; the
        /// library's decoder fills it with the background colour unless that frame had a
        /// transparent colour.
        /// </summary>
        private void Clear(int[] canvas, (int x, int y, int w, int h) r)
        {
            for (int y = Math.Max(0, r.y); y < Math.Min(_height, r.y + r.h); y++)
                for (int x = Math.Max(0, r.x); x < Math.Min(_width, r.x + r.w); x++)
                    canvas[y * _width + x] = 0;
        }

        private static int InterlacedRow(int row, int height)
        {
            int[] starts = { 0, 4, 2, 1 }, steps = { 8, 8, 4, 2 };
            for (int pass = 0; pass < 4; pass++)
            {
                int count = (height - starts[pass] + steps[pass] - 1) / steps[pass];
                if (row < count) return starts[pass] + row * steps[pass];
                row -= count;
            }
            return row;
        }

        private int Short()
        {
            int v = _data[_pos] | (_data[_pos + 1] << 8);
            _pos += 2;
            return v;
        }

        private int[] ColorTable(int n)
        {
            var table = new int[n];
            for (int i = 0; i < n; i++, _pos += 3) table[i] = unchecked((int)0xFF000000) | (_data[_pos] << 16) | (_data[_pos + 1] << 8) | _data[_pos + 2];
            return table;
        }

        private void SkipBlocks()
        {
            for (int size = _data[_pos++]; size > 0; size = _data[_pos++]) _pos += size;
        }

        /// <summary>The colour indices of one frame (GIF's LZW, read across the sub-blocks).</summary>
        private byte[] Lzw(int count)
        {
            int minCodeSize = _data[_pos++];
            var bytes = new List<byte>();
            for (int size = _data[_pos++]; size > 0; size = _data[_pos++])
            {
                for (int i = 0; i < size; i++) bytes.Add(_data[_pos + i]);
                _pos += size;
            }
            var output = new byte[count];
            int clear = 1 << minCodeSize, end = clear + 1;
            var prefix = new int[4096];
            var suffix = new byte[4096];
            var length = new int[4096];
            for (int i = 0; i < clear; i++) { suffix[i] = (byte)i; length[i] = 1; prefix[i] = -1; }
            int codeSize = minCodeSize + 1, next = end + 1, previous = -1, outPos = 0, bitPos = 0;
            var stack = new byte[4097];
            while (outPos < count)
            {
                if ((bitPos + codeSize + 7) / 8 > bytes.Count) break;
                int code = 0;
                for (int b = 0; b < codeSize; b++, bitPos++) if ((bytes[bitPos >> 3] & (1 << (bitPos & 7))) != 0) code |= 1 << b;
                if (code == clear) { codeSize = minCodeSize + 1; next = end + 1; previous = -1; continue; }
                if (code == end) break;
                int entry = code;
                byte first;
                if (previous == -1)
                {
                    output[outPos++] = suffix[code];
                    previous = code;
                    continue;
                }
                int top = 0;
                if (code >= next)
                {
                    entry = previous;
                    stack[top++] = 0;
                }
                for (int c = entry; c >= 0 && top < stack.Length; c = prefix[c]) stack[top++] = suffix[c];
                first = stack[top - 1];
                if (code >= next) stack[0] = first;
                for (int i = top - 1; i >= 0 && outPos < count; i--) output[outPos++] = stack[i];
                if (next < 4096)
                {
                    prefix[next] = previous;
                    suffix[next] = first;
                    next++;
                    if (next == (1 << codeSize) && codeSize < 12) codeSize++;
                }
                previous = code;
            }
            return output;
        }

        private Bitmap ToBitmap(int[] canvas)
        {
            var bmp = new Bitmap(_width, _height, PixelFormat.Format32bppArgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < _height; y++) Marshal.Copy(canvas, y * _width, data.Scan0 + y * data.Stride, _width);
            bmp.UnlockBits(data);
            return bmp;
        }
    }
}
