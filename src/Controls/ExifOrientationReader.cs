namespace ZENVIRIX.MAUIMobile.Controls;

/// <summary>
/// Reads the EXIF Orientation tag from a JPEG byte stream and returns
/// the clockwise rotation in degrees needed to display it upright.
/// Returns 0 for unknown / unreadable.
/// </summary>
public static class ExifOrientationReader
{
    /// <summary>
    /// Returns the clockwise rotation needed in degrees (0, 90, 180, 270).
    /// </summary>
    public static int GetRotationDegrees(byte[] jpeg)
    {
        // An orientation of 1 comes back for every parse failure, so a failure and an upright
        // photo both map to 0 degrees.
        int orientation = GetOrientation(jpeg);
        return orientation switch
        {
            3 or 4 => 180,
            5 or 6 => 90,
            7 or 8 => 270,
            _      => 0,
        };
    }

    /// <summary>
    /// Returns the raw EXIF orientation value 1..8, or 1 when there is no SOI marker, no Exif APP1
    /// segment before the scan, or a read throws.
    /// </summary>
    public static int GetOrientation(byte[] d)
    {
        try
        {
            // Must start with JPEG SOI marker
            if (d == null || d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return 1;

            int i = 2;
            // The loop needs four bytes to read a marker and its two-byte length; a shorter tail
            // ends the search.
            while (i + 4 <= d.Length)
            {
                // Bytes that are not a marker prefix are skipped one at a time, so fill bytes and
                // stray data never stop the walk.
                if (d[i] != 0xFF) { i++; continue; }
                int marker = d[i + 1];

                // SOI / EOI — no length field
                if (marker == 0xD8 || marker == 0xD9) { i += 2; continue; }
                // Start of Scan — image data follows, stop
                if (marker == 0xDA) break;

                // The big-endian segment length counts its own two bytes but not the marker, which
                // is why the next step adds 2.
                int segLen = (d[i + 2] << 8) | d[i + 3];
                // A length under 2 would not move the cursor past the header, so the walk stops
                // here and cannot loop forever.
                if (segLen < 2) break;

                // APP1 contains Exif
                if (marker == 0xE1)
                {
                    int exifStart = i + 4;
                    if (exifStart + 6 <= d.Length &&
                        d[exifStart]     == 0x45 && // E
                        d[exifStart + 1] == 0x78 && // x
                        d[exifStart + 2] == 0x69 && // i
                        d[exifStart + 3] == 0x66 && // f
                        d[exifStart + 4] == 0x00)
                    {
                        // The TIFF header starts after "Exif" plus two zero bytes; IFD offsets
                        // inside it are relative to this position.
                        return ReadOrientationFromTiff(d, exifStart + 6);
                    }
                }

                i += 2 + segLen;
            }
        }
        catch { }
        return 1;
    }

    /// <summary>
    /// Only IFD0 is searched, and the first Orientation entry found wins.
    /// </summary>
    private static int ReadOrientationFromTiff(byte[] d, int tiff)
    {
        if (tiff + 8 > d.Length) return 1;

        // Byte order: II = little-endian, MM = big-endian
        bool le = d[tiff] == 0x49 && d[tiff + 1] == 0x49;
        // Any byte order other than "II" is read as big-endian, "MM" included.
        int ifdOffset = ReadInt32(d, tiff + 4, le);
        int ifd = tiff + ifdOffset;

        // A negative or oversized offset from the header fails this check, or the catch in
        // GetOrientation, and yields 1.
        if (ifd + 2 > d.Length) return 1;
        int entries = ReadInt16(d, ifd, le);
        int pos = ifd + 2;

        for (int i = 0; i < entries; i++)
        {
            // Each IFD entry is 12 bytes: tag, type, count, then a 4-byte value field. A truncated
            // table ends the search early.
            if (pos + 12 > d.Length) break;
            if (ReadInt16(d, pos, le) == 0x0112) // Orientation tag
            {
                // A SHORT value sits in the first two bytes of the value field, 8 bytes into the
                // entry.
                int val = ReadInt16(d, pos + 8, le);
                return val is >= 1 and <= 8 ? val : 1;
            }
            pos += 12;
        }
        return 1;
    }

    private static int ReadInt16(byte[] d, int o, bool little) =>
        little ? d[o] | (d[o + 1] << 8) : (d[o] << 8) | d[o + 1];

    private static int ReadInt32(byte[] d, int o, bool little) =>
        little ? d[o] | (d[o + 1] << 8) | (d[o + 2] << 16) | (d[o + 3] << 24)
               : (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
}
