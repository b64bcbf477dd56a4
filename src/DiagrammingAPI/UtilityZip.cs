using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace DiagrammingAPI
{
    /// <summary>
    /// Utility class for working with a zipped online casebook document.
    /// </summary>
    class UtilityZip
    {
        /// <summary>
        /// Read a zip entry as a string.
        /// </summary>
        public static string LoadStringFromArchive(ZipArchive archive, string path, string fallback="")
        {
            if (archive == null)
                throw new ArgumentNullException("archive");

            ZipArchiveEntry archiveEntry = archive.GetEntry(path);
            if (archiveEntry == null)
                return fallback;

            // BOM is automatically detected in constructor call
            using (StreamReader reader = new StreamReader(archiveEntry.Open()))
                return reader.ReadToEnd();
        }

        public static async Task<string> LoadStringFromArchiveAsync(ZipArchive archive, string path, string fallback = "")
        {
            if (archive == null)
                throw new ArgumentNullException("archive");

            ZipArchiveEntry archiveEntry = archive.GetEntry(path);
            if (archiveEntry == null)
                return fallback;

            // BOM is automatically detected in constructor call
            using (StreamReader reader = new StreamReader(archiveEntry.Open()))
                return await reader.ReadToEndAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Write a string into a new zip entry.
        /// </summary>
        public static void StoreStringToArchive(ZipArchive archive, string path, string value)
        {
            if (archive == null)
                throw new ArgumentNullException("archive");

            // CreateEntry always adds a new entry, so storing the same path twice leaves duplicate
            // entries.
            ZipArchiveEntry archiveEntry = archive.CreateEntry(path);
            // StreamWriter defaults to UTF-8 with no BOM.
            using (StreamWriter writer = new StreamWriter(archiveEntry.Open()))
                writer.Write(value ?? "");
        }

        public static async Task StoreStringToArchiveAsync(ZipArchive archive, string path, string value)
        {
            if (archive == null)
                throw new ArgumentNullException("archive");

            ZipArchiveEntry archiveEntry = archive.CreateEntry(path);
            using (StreamWriter writer = new StreamWriter(archiveEntry.Open()))
                await writer.WriteAsync(value ?? "").ConfigureAwait(true);
        }

        /// <summary>
        /// Test if the provided Stream is a Zip Archive.
        /// </summary>
        /// <param name="stream">The stream to be tested.</param>
        /// <returns>True if the stream is a Zip Archive, else False.</returns>
        public static bool IsZipStream(Stream stream)
        {
            // Rewinds before reading, so the stream must be seekable. The finally block rewinds
            // again so callers read from the start.
            stream.Seek(0, SeekOrigin.Begin);
            try
            {
                Byte[] zipHeader = new Byte[4];
                stream.Read(zipHeader, 0, 4);
                // The first four bytes are read as a little-endian Int32 and compared with the zip
                // local file header signature, "PK\x03\x04". A stream shorter than four bytes
                // leaves zeros in the buffer and returns false.
                if (BitConverter.ToInt32(zipHeader, 0) == 0x04034b50)
                    return true;
                return false;
            }
            finally
            {
                stream.Seek(0, SeekOrigin.Begin);
            }
        }
    }
}
