/*
 * Carries the result of a JPEG parse: an error code, a validity flag, and the offset and size of
 * the image data.
 */
namespace PeltaRio.Core.Services
{
    public class JPEGInfo
    {
        public enum ParseExceptions
        {
            None = 0,
            ReadPastEOF,
            InvalidSOI,
            IvalidSegementSize,
            NoSOSMarker,
            Unknown,
            NoEndOfImage,

            /// <summary>
            /// Other names the JPEG reader uses for the values above.
            /// </summary>
            Sucess = None,
            /// <summary>
            /// Each alias shares its member's value, so EndOfStream and ReadPastEOF compare equal.
            /// </summary>
            EndOfStream = ReadPastEOF,
            InvaildStream = InvalidSOI,
            InvalidLength = IvalidSegementSize,
            NoImageData = NoSOSMarker
        }

        /// <summary>
        /// Reads as None, the zero value, until set.
        /// </summary>
        public ParseExceptions ParseException { get; set; }
        public bool IsValid { get; set; }
        public long ImageDataOffset { get; set; }
        public long ImageDataSize { get; set; }

    }

}
