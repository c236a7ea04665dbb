/*
 * Reads a PNG image's pixel size from the first 24 bytes of the file without decoding it, by
 * checking the fixed signature and the first chunk's type and then taking its big-endian width and
 * height. A short file, any mismatch, or an I/O or permission error returns false.
 */
namespace GShared.Assets;

public static class PngInfo
{
    static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static bool TryReadSize(string path, out int width, out int height)
    {
        width = 0;
        height = 0;

        try
        {
            using FileStream stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[24];
            if (stream.ReadAtLeast(header, header.Length, false) < header.Length)
                return false;

            if (!header[..Signature.Length].SequenceEqual(Signature))
                return false;

            // First chunk must be IHDR: length (4, = 13) + type (4) + width (4) + height (4)
            if (header[12] != 'I' || header[13] != 'H' || header[14] != 'D' || header[15] != 'R')
                return false;

            // Each field is a big-endian 32-bit value, so a width with its top bit set comes out
            // negative as an int; the positivity test below rejects that along with zero.
            width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
            return width > 0 && height > 0;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
