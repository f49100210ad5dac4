/*
 * Fingerprints a file by MD5-hashing four 512-byte samples taken at one, two, three and four
 * fifths of a stream or stream region, and turning the digest into a Guid. CalculateChecksum
 * samples the whole file. CalculateChecksumJPEG first asks the JPEG service for the image-data
 * region and samples only that, falling back to CalculateChecksum. Both record the outcome in the
 * file's SampleHash and Status instead of throwing. All callers share one MD5 instance under a
 * lock, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PeltaRio.Core.Files;
using PeltaRio.Core.Models;
using PeltaRio.Core.Services;

namespace PeltaRio.FileModule
{
    public class Hasher : IHasher, IDisposable
    {
        private const int sampleSize = 512;
        private MD5 _md5;
        private IJPEGServices _jpegServices;
        private ILogger _logger;

        public Hasher(IJPEGServices jpegServices, ILogger logger)
        {
            _md5 = MD5.Create();
            _jpegServices = jpegServices;
            _logger = logger;
        }

        public long GetMinFileSize()
        {
            // 5 × 512 = 2560 bytes, the same threshold GetMD5FromSampleInternal uses before
            // returning null.
            return sampleSize * 5;
        }

        /// <summary>
        /// Reverses bytes 0–3 and swaps 4–5 and 6–7 because Guid(byte[]) reads those three fields
        /// little-endian. The Guid's string form then shows the digest bytes in their original
        /// order. Expects at least 16 input bytes, which an MD5 digest supplies.
        /// </summary>
        private Guid GuidFromHash(byte[] array)
        {
            byte[] guid = new byte[16];
            for (int i = 8; i < 16; i++)
            {
                guid[i] = array[i];
            }

            guid[0] = array[3];
            guid[1] = array[2];
            guid[2] = array[1];
            guid[3] = array[0];
            guid[4] = array[5];
            guid[5] = array[4];
            guid[7] = array[6];
            guid[6] = array[7];
            return new Guid(guid);
        }

        /// <summary>
        /// A streamSize of 0 means the whole stream length is used. streamOffset shifts every
        /// sample into a region, such as a JPEG's image data.
        /// </summary>
        private Guid? GetMD5FromSampleInternal(Stream stream, long streamOffset = 0, long streamSize = 0, bool appendStreamSize = false)
        {
            stream.Seek(0, SeekOrigin.Begin);

            if(streamSize == 0)
            {
                streamSize = stream.Length;
            }

            // The size check applies to the region, not the whole stream.
            if (streamSize < sampleSize * 5) //File is too small.
            {
                return null;
            }

            int dataLength = (sampleSize * 4) + (appendStreamSize ? 8 : 0);
            byte[] array = new byte[dataLength];
            byte[] sample = new byte[sampleSize];
            for (int i = 0; i < 4; i++)
            {
                // For a region of 10000 bytes at offset 0, samples start at 2000, 4000, 6000 and
                // 8000. The last sample ends at 8512, which is within 10000. In general, 4/5·S +
                // 512 ≤ S holds exactly when S ≥ 2560, which is why the minimum is five samples.
                long sampleOffset = Convert.ToInt64(streamOffset + Math.Floor(streamSize * (i + 1) / 5.0));
                stream.Seek(sampleOffset, SeekOrigin.Begin);

                // A short read throws, and both public callers turn the exception into an error
                // Status.
                if (stream.Read(sample, 0, sampleSize) != sampleSize)
                {
                    throw new Exception("Could not read sample.");
                }

                int arrayShift = i * sampleSize;
                for (int j = 0; j < sampleSize; j++)
                {
                    array[j + arrayShift] = sample[j];
                }
            }
            if (appendStreamSize) 
            {
                // Appending the region size makes two streams with identical samples but different
                // lengths hash differently.
                BitConverter.GetBytes(streamSize).CopyTo(array, dataLength - 8);
            }
            // Serialises use of the single shared MD5 instance across concurrent callers.
            lock (_md5)
            {
                using (MemoryStream memoryStream = new MemoryStream(array))
                {
                    byte[] checksum = _md5.ComputeHash(memoryStream);
                    return GuidFromHash(checksum);
                }
            }
        }

        /// <summary>
        /// When no stream is given, opens the file read-only and closes it afterwards. A supplied
        /// stream is rewound and left open. Status ends as "Ready", "Error: No Check Sum" (too
        /// small), or "Error: " plus the exception type.
        /// </summary>
        public void CalculateChecksum(UploadrFile file, Stream stream = null, bool appendFileSize = false)
        {
            try
            {
                if (stream == null)
                {
                    FileInfo info = new FileInfo(file.FullPath);
                    using (FileStream fileStream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        file.SampleHash = GetMD5FromSampleInternal(fileStream,0,0, appendFileSize);
                    }
                }
                else
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    file.SampleHash = GetMD5FromSampleInternal(stream,0,0, appendFileSize);
                }
                // A missing hash here means the file was shorter than GetMinFileSize; only a
                // debugger stops on it.
                if (!file.SampleHash.HasValue && System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                file.Status = file.SampleHash.HasValue ? "Ready" : "Error: No Check Sum";
            }
            catch (Exception ex)
            {
                file.Status = "Error: " + ex.GetType().ToString();
            }
        }

        /// <summary>
        /// Bytes outside the region reported by FindJpegHeader don't affect the hash. The whole
        /// stream is hashed instead when the header is invalid or the region is under 2560 bytes.
        /// Unlike CalculateChecksum, the size is appended by default.
        /// </summary>
        public void CalculateChecksumJPEG(UploadrFile file, Stream stream = null, bool appendFileSize = true)
        {
            FileInfo info = new FileInfo(file.FullPath);
            try
            {
                var openedStream = null == stream;
                if (openedStream)
                {
                    using (FileStream fileStream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        JPEGInfo jpegInfo = _jpegServices.FindJpegHeader(fileStream);
                        if (jpegInfo.IsValid)
                        {
                            Guid? sampleHash = GetMD5FromSampleInternal(fileStream, jpegInfo.ImageDataOffset, jpegInfo.ImageDataSize,appendFileSize);
                            if (sampleHash.HasValue)
                            {
                                file.SampleHash = sampleHash;
                                file.Status = "Ready";
                            }
                            else
                            {
                                // Reuses the open stream; CalculateChecksum rewinds it before
                                // sampling.
                                CalculateChecksum(file,fileStream, appendFileSize);
                            }
                        }
                        else
                        {
                            CalculateChecksum(file,fileStream, appendFileSize);
                        }
                    }
                }
                else
                {
                    // Rewinds so the header search starts at the beginning, whatever the caller's
                    // position.
                    stream.Seek(0, SeekOrigin.Begin);
                    JPEGInfo jpegInfo = _jpegServices.FindJpegHeader(stream);
                    if (jpegInfo.IsValid)
                    {
                        Guid? sampleHash = GetMD5FromSampleInternal(stream, jpegInfo.ImageDataOffset, jpegInfo.ImageDataSize,appendFileSize); 
                        if (sampleHash.HasValue)
                        {
                            file.SampleHash = sampleHash;
                            file.Status = "Ready";
                        }
                        else
                        {
                            CalculateChecksum(file,stream, appendFileSize);
                        }
                    }
                    else
                    {
                        CalculateChecksum(file,stream, appendFileSize);
                    }
                }
            }
            catch (Exception ex)
            {
                file.Status = "Error: " + ex.GetType().ToString();
                // Only this method logs failures; CalculateChecksum just sets Status.
                _logger.AddException("Hasher", ex, "File: " + file.FullPath+ " "+file.Name);
            }
        }

        public void Dispose()
        {
            _md5.Dispose();
        }

        /// <summary>
        /// Uses the raw digest without GuidFromHash's reordering, so its Guids aren't laid out like
        /// sample hashes.
        /// </summary>
        public Guid CalculateChecksum(string value)
        {
            lock (_md5)
                return new Guid(_md5.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
    }
}
