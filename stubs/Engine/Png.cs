// Stand-in for the engine's (Unity's) PNG codec behind Texture2D.EncodeToPNG and
// ImageConversion.LoadImage: 8-bit RGBA output; input of 8-bit grey, grey+alpha, RGB, RGBA and
// palette images, with all five row filters. Rows run bottom-up in textures, top-down in PNG.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class Png
    {
        static readonly byte[] Sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] s_Crc;

        static uint Crc(byte[] b, int off, int len)
        {
            if (s_Crc == null)
            {
                s_Crc = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; s_Crc[n] = c; }
            }
            uint r = 0xFFFFFFFFu;
            for (int i = off; i < off + len; i++) r = s_Crc[(r ^ b[i]) & 0xFF] ^ (r >> 8);
            return r ^ 0xFFFFFFFFu;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] buf = new byte[data.Length + 4];
            for (int i = 0; i < 4; i++) buf[i] = (byte)type[i];
            Array.Copy(data, 0, buf, 4, data.Length);
            WriteBE(s, (uint)data.Length);
            s.Write(buf, 0, buf.Length);
            WriteBE(s, Crc(buf, 0, buf.Length));
        }
        static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static uint ReadBE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        internal static byte[] Encode(int w, int h, Color[] px)
        {
            var raw = new byte[(w * 4 + 1) * h];
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w, o = y * (w * 4 + 1);
                raw[o++] = 0;
                for (int x = 0; x < w; x++) { Color c = px[row + x]; raw[o++] = B(c.r); raw[o++] = B(c.g); raw[o++] = B(c.b); raw[o++] = B(c.a); }
            }
            var ms = new MemoryStream();
            ms.Write(Sig, 0, 8);
            var hdr = new MemoryStream();
            WriteBE(hdr, (uint)w); WriteBE(hdr, (uint)h);
            // Colour type 6 at 8 bits is always written, while Unity's EncodeToPNG leaves out
            // alpha for an RGB24 texture.
            hdr.WriteByte(8); hdr.WriteByte(6); hdr.WriteByte(0); hdr.WriteByte(0); hdr.WriteByte(0);
            Chunk(ms, "IHDR", hdr.ToArray());
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw, 0, raw.Length);
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        internal static bool TryDecode(byte[] data, out int w, out int h, out Color[] px)
        {
            w = h = 0; px = null;
            if (data == null || data.Length < 8) return false;
            // Only PNG is read here, while Unity's LoadImage also decodes JPG.
            for (int i = 0; i < 8; i++) if (data[i] != Sig[i]) return false;
            int depth = 0, ctype = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int d = p + 8;
                if (d + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        w = (int)ReadBE(data, d); h = (int)ReadBE(data, d + 4);
                        depth = data[d + 8]; ctype = data[d + 9]; interlace = data[d + 12];
                        break;
                    case "PLTE": palette = new byte[len]; Array.Copy(data, d, palette, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(data, d, trns, 0, len); break;
                    case "IDAT": idat.Write(data, d, len); break;
                }
                p = d + len + 4;
                if (type == "IEND") break;
            }
            // Bit depths other than 8 and interlaced images fail here, though Unity's LoadImage
            // reads them.
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return false;
            int ch = ctype == 0 ? 1 : ctype == 2 ? 3 : ctype == 3 ? 1 : ctype == 4 ? 2 : ctype == 6 ? 4 : 0;
            if (ch == 0 || ctype == 3 && palette == null) return false;
            int stride = w * ch;
            byte[] raw;
            try
            {
                idat.Position = 0;
                using var zs = new ZLibStream(idat, CompressionMode.Decompress);
                var o = new MemoryStream();
                zs.CopyTo(o);
                raw = o.ToArray();
            }
            catch (InvalidDataException) { return false; }
            if (raw.Length < (stride + 1) * h) return false;
            var img = new byte[stride * h];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)], src = y * (stride + 1) + 1, dst = y * stride;
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= ch ? img[dst + x - ch] : 0;
                    int b = y > 0 ? img[dst - stride + x] : 0;
                    int c = x >= ch && y > 0 ? img[dst - stride + x - ch] : 0;
                    int v = raw[src + x];
                    switch (f)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) / 2; break;
                        case 4: { int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c); v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break; }
                    }
                    img[dst + x] = (byte)v;
                }
            }
            px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = y * stride + x * ch;
                    byte r, g, bl, al = 255;
                    switch (ctype)
                    {
                        case 0: r = g = bl = img[s]; break;
                        case 4: r = g = bl = img[s]; al = img[s + 1]; break;
                        case 2: r = img[s]; g = img[s + 1]; bl = img[s + 2]; break;
                        case 3: { int i = img[s]; r = palette[i * 3]; g = palette[i * 3 + 1]; bl = palette[i * 3 + 2]; if (trns != null && i < trns.Length) al = trns[i]; break; }
                        default: r = img[s]; g = img[s + 1]; bl = img[s + 2]; al = img[s + 3]; break;
                    }
                    px[(h - 1 - y) * w + x] = new Color(r / 255f, g / 255f, bl / 255f, al / 255f);
                }
            return true;
        }
    }
}
