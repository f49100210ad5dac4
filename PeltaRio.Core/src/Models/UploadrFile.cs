/*
 * Holds one file record: its identifiers, location, status, timestamps and counters, plus two
 * optional hashes. Each hash is kept both as a Guid and as a pair of signed 64-bit halves.
 * Assigning a hash recomputes its two halves, and assigning null sets both halves to null.
 */
namespace PeltaRio.Core.Models
{
    using System;

    public class UploadrFile
    {
        public long FileId { get; set; }

        public long? FolderId { get; set; }

        public long? DranorelPhotoId { get; set; }

        public string DriveSerialNumber { get; set; }

        public string FullPath { get; set; }

        public string Name { get; set; }

        // A Guid has 128 bits which is enough to hold 128 bits.
        // But, it's TOO EASY to reorder bytes within a 128-bit number and
        // that's not good enough for such a critical property.
        // We use two 64-bit values to make it easier to specify byte-ordering
        // for these handles.
        private Guid? _sampleHash;
        /// <summary>
        /// Setting this recomputes SampleHigh64 and SampleLow64, but setting either half directly
        /// leaves this Guid unchanged, so the two forms can drift apart.
        /// </summary>
        public Guid? SampleHash
        {
            get
            {
                return _sampleHash;
            }
            set
            {
                _sampleHash = value;
                if (value != null)
                {
                    // ToByteArray stores the Guid's first three fields little-endian, so bytes
                    // 3..0, 5..4 and 7..6 are read in reverse while bytes 8..15 keep their order.
                    // For 00112233-4455-6677-8899-aabbccddeeff this gives High 0x0011223344556677
                    // and Low 0x8899aabbccddeeff, the same hex digits as the Guid's string form.
                    Byte[] b = value.Value.ToByteArray();

                    // Both halves start at zero because |= on a null long? yields null, which
                    // would leave the half null after every step.
                    this.SampleLow64 = 0;
                    this.SampleHigh64 = 0;
                    // When this top byte is 0x80 or more the half comes out negative, since long
                    // is signed.
                    SampleHigh64 |= ((long)b[3]) << 56;
                    SampleHigh64 |= ((long)b[2]) << 48;
                    SampleHigh64 |= ((long)b[1]) << 40;
                    SampleHigh64 |= ((long)b[0]) << 32;
                    SampleHigh64 |= ((long)b[5]) << 24;
                    SampleHigh64 |= ((long)b[4]) << 16;
                    SampleHigh64 |= ((long)b[7]) << 8;
                    SampleHigh64 |= (long)b[6];
                    SampleLow64 |= ((long)b[8]) << 56;
                    SampleLow64 |= ((long)b[9]) << 48;
                    SampleLow64 |= ((long)b[10]) << 40;
                    SampleLow64 |= ((long)b[11]) << 32;
                    SampleLow64 |= ((long)b[12]) << 24;
                    SampleLow64 |= ((long)b[13]) << 16;
                    SampleLow64 |= ((long)b[14]) << 8;
                    SampleLow64 |= (long)b[15];
                }
                else
                {
                    this.SampleHigh64 = null;
                    this.SampleLow64 = null;
                }
            }
        }

        public long? SampleHigh64 { get; set; }

        public long? SampleLow64 { get; set; }

        private Guid? _fullHash;
        public Guid? FullHash
        {
            get
            {
                return _fullHash;
            }
            set
            {
                // Splits the Guid into FullHigh64 and FullLow64 with the same byte order as
                // SampleHash, so the same worked example applies.
                _fullHash = value;
                if (value != null)
                {
                    Byte[] b = value.Value.ToByteArray();

                    this.FullLow64 = 0;
                    this.FullHigh64 = 0;
                    FullHigh64 |= ((long)b[3]) << 56;
                    FullHigh64 |= ((long)b[2]) << 48;
                    FullHigh64 |= ((long)b[1]) << 40;
                    FullHigh64 |= ((long)b[0]) << 32;
                    FullHigh64 |= ((long)b[5]) << 24;
                    FullHigh64 |= ((long)b[4]) << 16;
                    FullHigh64 |= ((long)b[7]) << 8;
                    FullHigh64 |= (long)b[6];
                    FullLow64 |= ((long)b[8]) << 56;
                    FullLow64 |= ((long)b[9]) << 48;
                    FullLow64 |= ((long)b[10]) << 40;
                    FullLow64 |= ((long)b[11]) << 32;
                    FullLow64 |= ((long)b[12]) << 24;
                    FullLow64 |= ((long)b[13]) << 16;
                    FullLow64 |= ((long)b[14]) << 8;
                    FullLow64 |= (long)b[15];
                }
                else
                {
                    this.FullHigh64 = null;
                    this.FullLow64 = null;
                }
            }
        }
        public long? FullHigh64 { get; set; }

        public long? FullLow64 { get; set; }

        public string Status { get; set; }

        public DateTime? DateTaken { get; set; }

        public DateTime? LastScanDate { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime ModDate { get; set; }

        public long RetryCount { get; set; }

        public long FromServer { get; set; }
    }
}
