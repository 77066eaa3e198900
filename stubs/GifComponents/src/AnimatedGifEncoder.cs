// Stands in for Gif.Components (the NGif library, not served on NuGet): AnimatedGifEncoder writes an
// animated GIF89a from System.Drawing frames — each frame reduced to at most 255 colours (the most
// frequent colours, each pixel taking the nearest), LZW-compressed, with the delay, the loop count
// (NETSCAPE2.0 block) and an optional transparent colour. Only the members the add-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Gif.Components
{
    public class AnimatedGifEncoder
    {
        private Stream _out;
        private bool _ownsStream;
        private bool _started;
        private bool _firstFrame = true;
        private int _width, _height;
        private int _delay;
        private int _repeat = -1;
        private Color? _transparent;

        /// <summary>Delay between frames in milliseconds (kept in hundredths of a second, as GIF does).</summary>
        public void SetDelay(int ms) => _delay = (int)Math.Round(ms / 10.0);

        /// <summary>Number of loops: 0 = for ever, -1 = play once (no loop block).</summary>
        public void SetRepeat(int iter)
        {
            if (iter >= 0) _repeat = iter;
        }

        /// <summary>A colour that shows as transparent in the following frames.</summary>
        public void SetTransparent(Color c) => _transparent = c;

        /// <summary>Kept for NGif's API; the colour reduction here has no quality setting.</summary>
        public void SetQuality(int quality) { }

        public bool Start(string file)
        {
            try
            {
                _out = new FileStream(file, FileMode.Create, FileAccess.Write);
                _ownsStream = true;
                return Start(_out);
            }
            catch (IOException)
            {
                return false;
            }
        }

        public bool Start(Stream os)
        {
            if (os == null) return false;
            _out = os;
            Write(new byte[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a' });
            _started = true;
            _firstFrame = true;
            return true;
        }

        /// <summary>Adds a frame; the first frame fixes the size of the picture (later frames are drawn onto that size).</summary>
        public bool AddFrame(Image im)
        {
            if (im == null || !_started) return false;
            if (_firstFrame)
            {
                _width = im.Width;
                _height = im.Height;
            }
            int[] argb = Pixels(im, _width, _height);
            List<int> palette = Palette(argb);
            int transparentIndex = -1;
            if (_transparent.HasValue)
            {
                // Unlike NGif, which marks as transparent the palette entry nearest the chosen
                // colour, this stub adds the colour as an entry of its own. Map then sends to that
                // entry every pixel that has exactly that RGB value or an alpha below 128.
                transparentIndex = palette.Count;
                palette.Add(_transparent.Value.ToArgb() & 0xFFFFFF);
            }
            byte[] indices = Map(argb, palette, transparentIndex);
            int bits = 1;
            while ((1 << bits) < palette.Count) bits++;
            // Unlike NGif, which writes the first frame's palette as the global colour table and
            // gives only later frames a local one, this stub gives every frame a local table. That
            // table's size is the smallest power of two that holds the frame's colours.
            if (_firstFrame)
            {
                // Logical screen descriptor without a global colour table (each frame has its own).
                WriteShort(_width);
                WriteShort(_height);
                Write(new byte[] { 0x70, 0, 0 });
                if (_repeat >= 0) WriteLoop();
            }
            // Graphic control extension: with a transparent colour each frame is cleared before the next (disposal 2, as NGif does).
            Write(new byte[] { 0x21, 0xF9, 4, (byte)(transparentIndex >= 0 ? 0x09 : 0x00) });
            WriteShort(_delay);
            Write(new byte[] { (byte)Math.Max(0, transparentIndex), 0 });
            // Image descriptor with a local colour table.
            _out.WriteByte(0x2C);
            WriteShort(0);
            WriteShort(0);
            WriteShort(_width);
            WriteShort(_height);
            _out.WriteByte((byte)(0x80 | (bits - 1)));
            for (int i = 0; i < (1 << bits); i++)
            {
                int c = i < palette.Count ? palette[i] : 0;
                Write(new[] { (byte)(c >> 16), (byte)(c >> 8), (byte)c });
            }
            new LzwEncoder(indices, Math.Max(2, bits)).Encode(_out);
            _firstFrame = false;
            return true;
        }

        public bool Finish()
        {
            if (!_started) return false;
            _started = false;
            try
            {
                _out.WriteByte(0x3B);
                _out.Flush();
                if (_ownsStream) _out.Close();
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }

        private void WriteLoop()
        {
            Write(new byte[] { 0x21, 0xFF, 11 });
            Write(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"));
            Write(new byte[] { 3, 1 });
            WriteShort(_repeat);
            _out.WriteByte(0);
        }

        private void WriteShort(int v)
        {
            _out.WriteByte((byte)(v & 0xFF));
            _out.WriteByte((byte)((v >> 8) & 0xFF));
        }

        private void Write(byte[] b) => _out.Write(b, 0, b.Length);

        /// <summary>The frame's pixels at the picture's size, as ARGB values.</summary>
        private static int[] Pixels(Image im, int width, int height)
        {
            using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.DrawImage(im, 0, 0, width, height);
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var pixels = new int[width * height];
                for (int y = 0; y < height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width, width);
                bmp.UnlockBits(data);
                return pixels;
            }
        }

        /// <summary>Up to 255 colours: the most frequent ones at 5 bits a channel, each the average of its pixels.</summary>
        private static List<int> Palette(int[] argb)
        {
            var counts = new Dictionary<int, long[]>();
            foreach (int p in argb)
            {
                int key = ((p >> 9) & 0x7C00) | ((p >> 6) & 0x3E0) | ((p >> 3) & 0x1F);
                if (!counts.TryGetValue(key, out long[] c)) counts[key] = c = new long[4];
                c[0]++;
                c[1] += (p >> 16) & 0xFF;
                c[2] += (p >> 8) & 0xFF;
                c[3] += p & 0xFF;
            }
            return counts.Values.OrderByDescending(c => c[0]).Take(255)
                .Select(c => (int)((c[1] / c[0]) << 16 | (c[2] / c[0]) << 8 | (c[3] / c[0]))).ToList();
        }

        private static byte[] Map(int[] argb, List<int> palette, int transparentIndex)
        {
            var result = new byte[argb.Length];
            var cache = new Dictionary<int, byte>();
            int colours = transparentIndex >= 0 ? transparentIndex : palette.Count;
            int transparentRgb = transparentIndex >= 0 ? palette[transparentIndex] : -1;
            for (int i = 0; i < argb.Length; i++)
            {
                int p = argb[i];
                int rgb = p & 0xFFFFFF;
                if (transparentIndex >= 0 && (((p >> 24) & 0xFF) < 128 || rgb == transparentRgb)) { result[i] = (byte)transparentIndex; continue; }
                if (!cache.TryGetValue(rgb, out byte index))
                {
                    int best = 0, bestDistance = int.MaxValue;
                    for (int j = 0; j < colours; j++)
                    {
                        int q = palette[j];
                        int dr = ((q >> 16) & 0xFF) - ((rgb >> 16) & 0xFF), dg = ((q >> 8) & 0xFF) - ((rgb >> 8) & 0xFF), db = (q & 0xFF) - (rgb & 0xFF);
                        int d = dr * dr + dg * dg + db * db;
                        if (d < bestDistance) { bestDistance = d; best = j; }
                    }
                    cache[rgb] = index = (byte)best;
                }
                result[i] = index;
            }
            return result;
        }
    }

    /// <summary>GIF's variable-length LZW compression of colour indices, written in sub-blocks.</summary>
    internal sealed class LzwEncoder
    {
        private readonly byte[] _pixels;
        private readonly int _minCodeSize;
        private readonly List<byte> _block = new List<byte>();
        private Stream _out;
        private int _bitBuffer, _bitCount;

        public LzwEncoder(byte[] pixels, int minCodeSize)
        {
            _pixels = pixels;
            _minCodeSize = minCodeSize;
        }

        public void Encode(Stream output)
        {
            _out = output;
            output.WriteByte((byte)_minCodeSize);
            int clear = 1 << _minCodeSize, end = clear + 1;
            var table = new Dictionary<int, int>();
            int codeSize = _minCodeSize + 1, next = end + 1;
            WriteCode(clear, codeSize);
            if (_pixels.Length > 0)
            {
                int prefix = _pixels[0];
                for (int i = 1; i < _pixels.Length; i++)
                {
                    int k = _pixels[i];
                    int key = (prefix << 8) | k;
                    if (table.TryGetValue(key, out int code))
                    {
                        prefix = code;
                        continue;
                    }
                    WriteCode(prefix, codeSize);
                    if (next < 4096)
                    {
                        table[key] = next++;
                        if (next > (1 << codeSize) && codeSize < 12) codeSize++;
                    }
                    else
                    {
                        WriteCode(clear, codeSize);
                        table.Clear();
                        codeSize = _minCodeSize + 1;
                        next = end + 1;
                    }
                    prefix = k;
                }
                WriteCode(prefix, codeSize);
            }
            WriteCode(end, codeSize);
            if (_bitCount > 0) AddByte((byte)_bitBuffer);
            FlushBlock();
            output.WriteByte(0);
        }

        private void WriteCode(int code, int size)
        {
            _bitBuffer |= code << _bitCount;
            _bitCount += size;
            while (_bitCount >= 8)
            {
                AddByte((byte)(_bitBuffer & 0xFF));
                _bitBuffer >>= 8;
                _bitCount -= 8;
            }
        }

        private void AddByte(byte b)
        {
            _block.Add(b);
            if (_block.Count == 255) FlushBlock();
        }

        private void FlushBlock()
        {
            if (_block.Count == 0) return;
            _out.WriteByte((byte)_block.Count);
            _out.Write(_block.ToArray(), 0, _block.Count);
            _block.Clear();
        }
    }
}
