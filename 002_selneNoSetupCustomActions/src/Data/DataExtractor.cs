/*
 * Pulls installer configuration appended to a setup executable, stored between a start and an end
 * marker as Base64 text of UTF-8 JSON. ExtractData reads only the file's tail. It finds the last
 * start marker with FindLastBytes and the first end marker after it with FindBytes, then decodes
 * and deserializes the bytes in between. Each failure is logged and returned as null.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using selneNo.Setup.CustomActions.EmbeddedData.Domain;

namespace selneNo.Setup.CustomActions.Data
{
    public class DataExtractor
    {
        private readonly byte[] StartMagicMarkerBytes;
        private readonly byte[] EndMagicMarkerBytes;

        private readonly Session _session;

        public DataExtractor(Session session)
        {
            this._session = session;

            StartMagicMarkerBytes = Encoding.UTF8.GetBytes("NDDEMBEDDED_START:");
            EndMagicMarkerBytes = Encoding.UTF8.GetBytes(":NDDEMBEDDED_END");
        }

        public InstallerConfiguration ExtractData(string path)
        {
            try
            {
                this._session.Log($"Starting to extract data from '{path}'.");
                var fs = new FileStream(path, FileMode.Open, FileAccess.Read);

                // At most the last 1,048,576 bytes are searched: a 300 KB file is read whole from
                // offset 0, while a 5 MB file is read only from 1 MiB before its end.
                var searchSpace = Math.Min((int)fs.Length, 1048576);
                fs.Seek(-searchSpace, SeekOrigin.End);

                var buffer = new byte[searchSpace];
                int bytesRead = fs.Read(buffer, 0, searchSpace);
                fs.Close();

                var startMarkerIndex = FindLastBytes(buffer, StartMagicMarkerBytes, bytesRead);
                if (startMarkerIndex < 0)
                {
                    this._session.Log($"No embedded data found (start marker not found) in '{path}'. Returning empty config.");
                    return null;
                }

                // For a start marker at 100, the data starts at 118 (the marker is 18 bytes); an
                // end marker at 162 then gives 44 bytes of Base64 text.
                var dataStartIndex = startMarkerIndex + StartMagicMarkerBytes.Length;

                var endMarkerIndex = FindBytes(buffer, EndMagicMarkerBytes, bytesRead, dataStartIndex);
                if (endMarkerIndex < 0)
                {
                    this._session.Log($"Corrupted embedded data (end marker not found) in '{path}'. Returning empty config.");
                    return null;
                }

                var dataLength = endMarkerIndex - dataStartIndex;
                var dataBytes = new byte[dataLength];
                Array.Copy(buffer, dataStartIndex, dataBytes, 0, dataLength);

                var base64String = Encoding.UTF8.GetString(dataBytes);
                // Invalid Base64 or JSON throws here and is caught below, which yields null just
                // like a missing marker.
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64String));

                this._session.Log($"Json data: '{json}' extracted from '{path}'.");
                return InstallerConfiguration.FromJson(json);
            }
            catch (Exception ex)
            {
                this._session.Log($"Error extracting data from installer located at '{path}'. See more information below");
                this._session.Log($"Exception: {ex}.");
                this._session.Log("Returning empty config.");

                return null;
            }
        }

        /// <summary>
        /// Finds the last occurrence by restarting FindBytes one byte past each hit, so overlapping
        /// matches count. For example, hits at 10 and 500 lead to searches from 0, 11 and 501, and
        /// 500 is returned.
        /// </summary>
        private int FindLastBytes(byte[] source, byte[] pattern, int sourceLength)
        {
            if (source == null || pattern.Length == 0 || sourceLength < pattern.Length) return -1;

            var lastFound = -1;
            var currentStart = 0;

            while (currentStart <= sourceLength - pattern.Length)
            {
                var found = FindBytes(source, pattern, sourceLength, currentStart);
                if (found < 0) break;

                lastFound = found;
                currentStart = found + 1;
            }

            return lastFound;
        }

        private int FindBytes(byte[] source, byte[] pattern, int sourceLength, int startIndex = 0)
        {
            if (source == null || pattern.Length == 0 || startIndex < 0 || sourceLength < pattern.Length) return -1;

            var maxSearchIndex = Math.Min(sourceLength - pattern.Length + 1,
                                         source.Length - pattern.Length + 1);

            // Horspool shift table: a byte absent from the pattern, or found only at its last
            // position, allows a jump of the full pattern length. Any other byte shifts by the
            // distance from its last earlier occurrence to the end; for the 16-byte end marker,
            // 'E' shifts 2 and 'D' shifts 4.
            var skipTable = new int[256];
            for (int i = 0; i < 256; i++) skipTable[i] = pattern.Length;
            for (int i = 0; i < pattern.Length - 1; i++)
                skipTable[pattern[i]] = pattern.Length - i - 1;

            int pos = startIndex;
            while (pos < maxSearchIndex)
            {
                int j = pattern.Length - 1;

                // Compares right to left; on a mismatch, the shift comes from the source byte
                // under the pattern's last position.
                while (j >= 0 && source[pos + j] == pattern[j])
                    j--;

                if (j < 0) return pos;

                pos += Math.Max(1, skipTable[source[pos + pattern.Length - 1]]);
            }

            return -1;
        }
    }
}
