namespace PeltaRio.Core.Services
{
    public class JPEGInfo
    {
        /// <summary>
        /// Names why parsing stopped; None means no parse error was recorded.
        /// </summary>
        public enum ParseExceptions
        {
            None = 0,
            ReadPastEOF,
            InvalidSOI,
            IvalidSegementSize,
            NoSOSMarker,
            Unknown
        }

        public ParseExceptions ParseException { get; set; }
        public bool IsValid { get; set; }
        /// <summary>
        /// Offset and size of the image data within the file, in bytes.
        /// </summary>
        public long ImageDataOffset { get; set; }
        public long ImageDataSize { get; set; }

    }

}
