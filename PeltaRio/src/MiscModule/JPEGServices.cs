using System.IO;

namespace PeltaRio.MiscModule
{
    public class JPEGServices : Core.Services.IJPEGServices
    {
        #region Implementation of IJPEGServices

        public Core.Services.JPEGInfo FindJpegHeader(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);

            var buffer = new byte[2];

            if (stream.Read(buffer, 0, 2) != 2)
            {
                return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.EndOfStream};
            }

            if (buffer[0] != 0xFF || buffer[1] != 0xD8) //NOT SOI
            {
                return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.InvaildStream};
            }

            if (stream.Read(buffer, 0, 2) != 2)
            {
                return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.EndOfStream};
            }

            var startOfScanFound = false;
            long offset = 0;

            while (buffer[0] == 0xFF && buffer[1] != 0xD9 && !startOfScanFound) //0xD9 - the EOI marker
            {
                if (!(buffer[1] >= 0xD0 && buffer[1] <= 0xD7))
                {
                    var lengthBytes = new byte[2];
                    if (stream.Read(lengthBytes, 0, 2) != 2)
                    {
                        return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.EndOfStream};
                    }
                    int length = (lengthBytes[0] << 8) | lengthBytes[1];

                    if (length < 2)
                    {
                        return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.InvalidLength};
                    }

                    stream.Seek(length - 2, SeekOrigin.Current);
                }

                if (buffer[1] == 0xDA) //0xDA is the SOS marker
                {
                    startOfScanFound = true;
                    offset = stream.Position;
                }
                else if (stream.Read(buffer, 0, 2) != 2)
                {
                    return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.EndOfStream};
                }
            }

            if (!startOfScanFound || offset <= 0)
            {
                return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.NoImageData};
            }

            //[Next step: find the exact end of the scan]
            //the SOS marker doesn't have length it's immediately followed
            //by the entropy-coded data: straight up  compressed JPEG data
            //I'm not going to parse  the entropy coded stream
            //because that's horribly complex - I'll just
            //find the first end of image marker I can find

            bool endOfScanFound = false;
            long endOfScanOffset = 0;

            stream.Seek(-2, SeekOrigin.End);
            if (stream.Read(buffer, 0, 2) != 2)
            {
                return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.EndOfStream};
            }

            var repeat = 0;
            //max length of termination is a byte of 0 frequency plus
            //a true end of image marker. So go backwards for one byte and look for ff d9
            //bytes after the marker are stepped over one at a time
            while (!(buffer[0] == 0xff && buffer[1] == 0xd9) && repeat < 1024)
            {
                stream.Seek(-(3 + repeat++), SeekOrigin.End);
                if (stream.Read(buffer, 0, 2) != 2)
                {
                    return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.EndOfStream};
                }
            }

            if (repeat < 1024)
            {
                endOfScanFound = true;
                endOfScanOffset = stream.Position - 2;
            }

            if (!endOfScanFound || endOfScanOffset <= 0 || endOfScanOffset <= offset)
            {
                return new Core.Services.JPEGInfo {IsValid = false, ParseException = Core.Services.JPEGInfo.ParseExceptions.NoEndOfImage};
            }

            return new Core.Services.JPEGInfo {IsValid = true, ParseException = Core.Services.JPEGInfo.ParseExceptions.Sucess, ImageDataOffset = offset, ImageDataSize = endOfScanOffset - offset };
        }

        #endregion
    }
}
