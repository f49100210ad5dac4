/*
 * Reads Exif tags from a JPEG stream by walking its marker segments from the start, skipping each
 * one by its big-endian length until it reaches the first APP1 segment, a start-of-scan or an
 * end-of-image marker. Inside APP1 it checks the "Exif" signature and the TIFF header, which sets
 * the byte order that the two private converters then use for every later field. It then reads
 * IFD0 and, if IFD0 held a pointer to an Exif sub-IFD, that sub-IFD as well. It returns null when
 * the stream is not a JPEG or the signature is wrong, and otherwise returns the tags gathered so
 * far, keyed by tag number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PeltaRio.MiscModule
{
    public class ExifParser : Core.Misc.IExifParser
    {
        #region Fields

        private const byte SOI = 0xD8; //Start of Image
        private const byte EOI = 0xD9; //End of image
        private const byte SOS = 0xDA; //Start of Scan
        private const byte RST0 = 0xD0;
        //Restart markers. Restart interval is defined in a DRI marker  which I decided not to implement because  it is hardly ever used
        private const byte RST7 = 0xD7; //which is also why there's no code to handle the DNL marker either
        private const byte TEM = 0x01;
        /// <summary>
        /// These byte-order flags are per-instance state: they are cleared and set again for each
        /// APP1 header, and the converters read only _bigEndian.
        /// </summary>
        private bool _bigEndian;
        private bool _littleEndian;

        #endregion

        #region Private Methods

        /// <summary>
        /// Must run only after the TIFF header has set the byte order; otherwise it decodes as
        /// little-endian. For example, bytes 0x12 0x34 give 0x1234 when big-endian and 0x3412 when
        /// little-endian.
        /// </summary>
        private ushort ConvertUInt16(byte[] buffer, byte offset = 0)
        {
            if (_bigEndian)
                return Convert.ToUInt16((buffer[offset] << 8) | (buffer[offset + 1]));
            return Convert.ToUInt16((buffer[offset + 1] << 8) | (buffer[offset]));
        }

        /// <summary>
        /// unchecked keeps a set top bit from overflowing when the shifted int is cast to uint.
        /// </summary>
        private uint ConvertUInt32(byte[] buffer, byte offset = 0)
        {
            if (_bigEndian)
                return unchecked((uint)((buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) |
                                        (buffer[offset + 3])));
            return
                unchecked((uint)((buffer[offset + 3] << 24) | (buffer[offset + 2] << 16) | (buffer[offset + 1] << 8) |
                                 (buffer[offset])));
        }

        #endregion

        #region Implementation of IExifParser

        public Dictionary<int, string> ReadJpegExifTags(Stream file, List<int> tagsToRead = null)
        {
            // Seeking back to the start means the stream must be seekable.
            file.Seek(0, SeekOrigin.Begin);
            var result = new Dictionary<int, string>();

            byte[] buffer = new byte[8];

            // Returns null unless the first two bytes are FF D8.
            if (file.Read(buffer, 0, 2) != 2)
                return null;
            if (!(buffer[0] == 0xFF && buffer[1] == SOI))
                return null;
            if (file.Read(buffer, 0, 2) != 2)
                return null;

            while (buffer[0] == 0xFF && buffer[1] != EOI)
            {
                // Restart markers carry no length field, and APP1 reads its own length below, so
                // only the other segments are skipped here.
                if (buffer[1] != 0xE1 && !(buffer[1] >= RST0 && buffer[1] <= RST7))
                {
                    byte[] lengthBytes = new byte[2];
                    if (file.Read(lengthBytes, 0, 2) != 2)
                        return result;
                    int length = (lengthBytes[0] << 8) | lengthBytes[1];
                    // A length below 2 cannot even cover its own length field, so parsing stops
                    // and the empty result is returned.
                    if (length < 2)
                        break;
                    file.Seek(length - 2, SeekOrigin.Current);
                }

                if (buffer[1] == 0xE1)
                {
                    if (file.Read(buffer, 0, 2) != 2)
                        return result;
                    // Segment lengths are big-endian whatever the byte order of the TIFF data.
                    ushort length = Convert.ToUInt16((buffer[0] << 8) | buffer[1]);

                    // From here on, any failure inside the Exif signature returns null rather than
                    // a partial result.
                    if (length < 2)
                        return null;
                    if (file.Read(buffer, 0, 1) != 1)
                        return null;
                    if (buffer[0] != 0x45) //'E'
                        return null;
                    if (file.Read(buffer, 0, 1) != 1)
                        return null;
                    if (buffer[0] != 0x78) //'x'
                        return null;
                    if (file.Read(buffer, 0, 1) != 1)
                        return null;
                    if (buffer[0] != 0x69) //'i'
                        return null;
                    if (file.Read(buffer, 0, 1) != 1)
                        return null;
                    if (buffer[0] != 0x66) //'f'
                        return null;
                    if (file.Read(buffer, 0, 1) != 1)
                        return null;
                    if (buffer[0] != 0x00) //32bit alignment
                        return null;
                    if (file.Read(buffer, 0, 1) != 1)
                        return null;
                    if (buffer[0] != 0x00) //32bit alignment
                        return null;

                    // The position just after "Exif\0\0" is the TIFF origin, and all IFD and value
                    // offsets are measured from it.
                    var tiffOffset = file.Position;

                    _littleEndian = false;
                    _bigEndian = false;

                    if (file.Read(buffer, 0, 2) != 2)
                        return result;
                    if (buffer[0] == 0x4d && buffer[1] == 0x4d)
                        _bigEndian = true;
                    if (buffer[0] == 0x49 && buffer[1] == 0x49)
                        _littleEndian = true;

                    if (!_bigEndian && !_littleEndian)
                        break;

                    if (file.Read(buffer, 0, 2) != 2)
                        return result;
                    // 0x002A is the TIFF magic number, read in the byte order just found.
                    ushort tiffMarker = ConvertUInt16(buffer, 0);
                    if (tiffMarker != 0x002a)
                        break;

                    if (file.Read(buffer, 0, 4) != 4)
                        return result;
                    var offsetToIfd = ConvertUInt32(buffer, 0);

                    // The header itself takes 8 bytes, so the first IFD cannot start earlier than
                    // 8 or past the end of the segment.
                    if (offsetToIfd < 8 || offsetToIfd > (length - 2))
                        break;

                    var offsetToExif = 0;
                    // The first pass reads IFD0 and picks up the Exif pointer (tag 0x8769). The
                    // second pass runs only if that pointer lies after IFD0 and inside the
                    // segment.
                    for (var tries = 0; tries < 2; tries++)
                    {
                        if ((tries == 0) && (offsetToIfd != 0) && (offsetToIfd >= 8) && (offsetToExif < (length - 2)))
                        {
                            file.Seek(tiffOffset + offsetToIfd, SeekOrigin.Begin);
                        }
                        else if ((tries == 1) && (offsetToIfd != 0) && (offsetToExif != 0) && (offsetToExif > offsetToIfd) &&
                                 (offsetToExif < (length - 2)))
                        {
                            file.Seek(tiffOffset + offsetToExif, SeekOrigin.Begin);
                        }
                        else
                            continue;

                        if (file.Read(buffer, 0, 2) != 2)
                            return result;
                        ushort entries = ConvertUInt16(buffer, 0);
                        // Each entry takes 12 bytes, plus the count and the next-IFD link. For
                        // example, 5 entries need 70 bytes, which must fit the segment length. A
                        // failed check ends both passes.
                        if (entries == 0 || ((10 + (entries*12)) > length))
                            break;

                        for (int entryIndex = 0; entryIndex < entries; entryIndex++)
                        {
                            byte[] ifdEntry = new byte[12];
                            if (file.Read(ifdEntry, 0, 12) != 12)
                                return null;
                            // Entries follow the byte order of the TIFF header.
                            var tag = ConvertUInt16(ifdEntry, 0);
                            var format = ConvertUInt16(ifdEntry, 2);
                            var components = (int)ConvertUInt32(ifdEntry, 4);
                            var offset = (int)ConvertUInt32(ifdEntry, 8);

                            // Entries with no components are skipped and not recorded.
                            if (components == 0)
                                continue;

                            // The position is saved so the file can return here after a value read
                            // seeks away to its data.
                            var position = file.Position;

                            if (position <= 0)
                                break;
                            if (tag == 0x8769)
                                offsetToExif = offset;

                            // A null filter means every tag is kept.
                            if (tagsToRead == null || tagsToRead.Contains(tag))
                            {
                                string value = null;

                                // Uses the whole 4-byte value field, decoded as one 32-bit number
                                // in header byte order.
                                if (format == 0x0001)
                                {
                                    value = offset.ToString();
                                }

                                if (format == 0x0002)
                                {
                                    var vlength = components;
                                    var text = new byte[vlength + 1];
                                    for (int i = 0; i < vlength + 1; i++)
                                        text[i] = 0;
                                    // Text of four bytes or fewer stands in the entry itself.
                                    if (vlength <= 4)
                                        Array.Copy(ifdEntry, 8, text, 0, vlength);
                                    else
                                    {
                                        file.Seek(tiffOffset + offset, SeekOrigin.Begin);
                                        file.Read(text, 0, vlength);
                                    }

                                    // The last byte, the NUL terminator, is dropped. For example,
                                    // 6 components "Canon\0" give "Canon", and a single component
                                    // gives an empty string, which is then not added.
                                    value = Encoding.ASCII.GetString(text, 0, vlength - 1);
                                }
                                if (format == 0x0003)
                                {
                                    // One or two values stand in the first bytes of the field.
                                    value = (components <= 2 ? ConvertUInt16(ifdEntry, 8) : offset).ToString();
                                }

                                // A single LONG value stands in the offset field itself.
                                if (format == 0x0004)
                                {
                                    value = offset.ToString();
                                }

                                // Only formats 1 through 4 produce a value, so entries of other
                                // formats are left out of the result.
                                if (!string.IsNullOrEmpty(value))
                                    result.Add(tag, value);

                                file.Seek(position, SeekOrigin.Begin);
                            }
                        }
                    }

                    // Only the first APP1 segment is examined; parsing ends after it whether or
                    // not any tags were found.
                    break;
                }

                // Scan data follows SOS without a length, so the marker walk cannot go past it.
                if (buffer[1] == SOS)
                    break;

                if (file.Read(buffer, 0, 2) != 2)
                    return result;
            }
            return result;
        }

        #endregion
    }
}
