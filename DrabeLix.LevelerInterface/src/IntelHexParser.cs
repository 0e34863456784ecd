/*
 * Parses Intel HEX text line by line, checking each record's length and checksum, and builds one
 * flat image. Data records get absolute addresses from the latest extended segment or linear
 * address record. After the end-of-file record, reading stops and a buffer spanning the lowest to
 * highest address is filled with 0xFF. Each segment is then copied in at its offset from the
 * lowest address.
 */
using System.Globalization;

namespace DrabeLix.LevelerInterface;

/// <summary>Reads Intel HEX and converts it into one contiguous binary array. Gaps are filled with 0xFF.</summary>
internal static class IntelHexParser
{
    private const int MaxImageSize = 16 * 1024 * 1024;

    public static byte[] Parse(TextReader reader)
    {
        var segments = new List<(long Address, byte[] Data)>();
        long upperAddress = 0;
        long minAddress = long.MaxValue;
        long maxAddress = 0;
        bool sawEof = false;
        int lineNo = 0;
        string? line;
        while (!sawEof && (line = reader.ReadLine()) != null)
        {
            lineNo++;
            line = line.Trim();
            if (line.Length == 0) continue;
            // The 11-character minimum is the colon plus five bytes as hex pairs: count, two
            // address bytes, type and checksum.
            if (line[0] != ':' || line.Length < 11 || (line.Length - 1) % 2 != 0)
                throw new FormatException($"Intel HEX line {lineNo}: invalid record.");

            byte[] rec = new byte[(line.Length - 1) / 2];
            for (int i = 0; i < rec.Length; i++)
            {
                if (!byte.TryParse(line.AsSpan(1 + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rec[i]))
                    throw new FormatException($"Intel HEX line {lineNo}: invalid hex digit.");
            }

            int length = rec[0];
            // A record holds count, two address bytes, type, data and checksum, so its byte total
            // is the data length plus 5.
            if (rec.Length != length + 5)
                throw new FormatException($"Intel HEX line {lineNo}: length mismatch.");

            byte sum = 0;
            // Byte addition wraps modulo 256, so a valid record, checksum byte included, sums to
            // zero.
            foreach (byte b in rec) sum += b;
            if (sum != 0)
                throw new FormatException($"Intel HEX line {lineNo}: checksum error.");

            int offset = (rec[1] << 8) | rec[2];
            Span<byte> data = rec.AsSpan(4, length);
            switch (rec[3])
            {
                case 0x00:
                {
                    long addr = upperAddress + offset;
                    segments.Add((addr, data.ToArray()));
                    minAddress = Math.Min(minAddress, addr);
                    maxAddress = Math.Max(maxAddress, addr + length);
                    break;
                }
                case 0x01:
                    sawEof = true;
                    break;
                case 0x02:
                    RequireLength(lineNo, length, 2);
                    // The segment base is the 16-bit value times 16; for example, 0x1000 gives
                    // 0x10000.
                    upperAddress = ((data[0] << 8) | data[1]) * 16L;
                    break;
                case 0x04:
                    RequireLength(lineNo, length, 2);
                    // The linear base puts the value in the upper 16 bits; for example, 0x0800
                    // gives 0x08000000.
                    upperAddress = ((long)((data[0] << 8) | data[1])) << 16;
                    break;
                case 0x03:
                // Start address records (types 3 and 5) are accepted and ignored.
                case 0x05:
                    break;
                default:
                    throw new FormatException($"Intel HEX line {lineNo}: unknown record type 0x{rec[3]:X2}.");
            }
        }

        if (!sawEof)
            throw new FormatException("Intel HEX: missing end-of-file record.");
        if (segments.Count == 0)
            throw new FormatException("Intel HEX: no data records.");
        // A span of exactly 16 MiB is still allowed; anything larger is rejected before
        // allocation.
        if (maxAddress - minAddress > MaxImageSize)
            throw new FormatException("Intel HEX: address range too large.");

        byte[] image = new byte[maxAddress - minAddress];
        Array.Fill(image, (byte)0xFF);
        foreach (var (address, data) in segments)
            data.CopyTo(image, address - minAddress);
        return image;
    }

    private static void RequireLength(int lineNo, int length, int expected)
    {
        if (length != expected)
            throw new FormatException($"Intel HEX line {lineNo}: invalid address record length.");
    }
}
