/*
 * Builds multipart/form-data request bodies by hand and posts them to three fixed server
 * addresses. Each upload first asks CreateClient for a client whose Content-Type header carries a
 * fresh boundary, then passes that same boundary to BuildMultipartBody, so the header and the body
 * always agree. UploadBSIAndFlashFiles opens its own file streams and disposes of them, while the
 * log and activation uploads read streams that the caller owns. IsFileCompressedFenvabexFile is a
 * separate check of the GZip signature.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Common.Exceptions;
using Common.Models;

namespace Common.Services
{
    /// <summary>
    /// Uploads files to the vendor's server as multipart/form-data posts. A failed post throws
    /// WebException.
    /// </summary>
    public static class FenvabexServerUploader
    {
        /// <summary>
        /// The server hands its files out GZip-compressed; a GZip header is ten bytes long.
        /// </summary>
        private const int CompressedFileHeaderLength = 10;

        /// <summary>
        /// Returns true when the first two bytes are the GZip magic 0x1F 0x8B. The length check
        /// comes first, so a nine-byte array that starts with 1F 8B still throws
        /// FileTooSmallException.
        /// </summary>
        public static bool IsFileCompressedFenvabexFile(byte[] fileContent)
        {
            if (fileContent.Length < CompressedFileHeaderLength)
            {
                throw new FileTooSmallException();
            }

            return fileContent[0] == 0x1F && fileContent[1] == 0x8B;
        }

        /// <summary>
        /// Sends the card's own flash and BSI files that the server lacks.
        /// </summary>
        public static async Task UploadBSIAndFlashFiles(List<string> filePaths, string managerVersion)
        {
            // An empty list returns before any stream is opened or any request is sent.
            if (filePaths.Count == 0)
            {
                return;
            }

            // ToArray opens every file at once, before the try block. Three paths become parts
            // ufile1, ufile2 and ufile3, each carrying only the file name and not its folder.
            DataUploadModel[] files = filePaths.Select((filePath, index) => new DataUploadModel
            {
                Name = "ufile" + (index + 1),
                Filename = Path.GetFileName(filePath),
                ContentType = "application/octet-stream",
                Stream = File.OpenRead(filePath)
            }).ToArray();

            try
            {
                // These form fields are written into the body ahead of the file parts.
                NameValueCollection fields = new()
                {
                    { "dp4sn", Diagprog4Device.SerialNumber },
                    { "AppVer", managerVersion }
                };

                using CustomWebClient client = CreateClient(out string boundary);
                // The whole body, including every file, is built in memory before the post starts.
                byte[] response = await client.UploadDataTaskAsync(AppConsts.DP4PHPFlashFilesUploadURL, BuildMultipartBody(boundary, files, fields));

                // The reply is decoded as UTF-8; a reply that contains "Done" anywhere counts as
                // accepted, and any other reply throws with the reply text included.
                if (!Encoding.UTF8.GetString(response).Contains("Done"))
                {
                    throw new WebException("The server did not accept the flash files: " + Encoding.UTF8.GetString(response));
                }
            }
            finally
            {
                // Runs even when the post or the reply check throws, so every stream opened above
                // is disposed.
                foreach (DataUploadModel file in files)
                {
                    file.Stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the server's reply; the files' streams stay open for the caller.
        /// </summary>
        public static byte[] UploadLogFiles(DataUploadModel[] files, NameValueCollection fields)
        {
            using CustomWebClient client = CreateClient(out string boundary);
            return client.UploadData(AppConsts.DP4PHPLogFilesUploadURL, BuildMultipartBody(boundary, files, fields));
        }

        /// <summary>
        /// Works the same way as UploadLogFiles but posts to the activation address; the caller's
        /// streams are read to their end and stay open.
        /// </summary>
        public static byte[] UploadActivationFiles(DataUploadModel[] files, NameValueCollection fields)
        {
            using CustomWebClient client = CreateClient(out string boundary);
            return client.UploadData(AppConsts.DP4PHPActivationFilesUploadURL, BuildMultipartBody(boundary, files, fields));
        }

        private static CustomWebClient CreateClient(out string boundary)
        {
            // GUID format "N" gives 32 hex digits with no hyphens, so the boundary is
            // "----DP4Boundary" followed by 32 hex characters, fresh for each request.
            boundary = "----DP4Boundary" + Guid.NewGuid().ToString("N");
            CustomWebClient client = new();
            client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
            return client;
        }

        private static byte[] BuildMultipartBody(string boundary, DataUploadModel[] files, NameValueCollection fields)
        {
            using MemoryStream body = new();

            void Write(string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                body.Write(bytes, 0, bytes.Length);
            }

            // One part per form field, in AllKeys order, with the value written as UTF-8 text.
            foreach (string key in fields.AllKeys)
            {
                Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{key}\"\r\n\r\n{fields[key]}\r\n");
            }

            foreach (DataUploadModel file in files)
            {
                // The file's ContentType is trimmed so stray spaces or line breaks do not reach
                // the part header.
                Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{file.Name}\"; filename=\"{file.Filename}\"\r\n" +
                      $"Content-Type: {file.ContentType.Trim()}\r\n\r\n");
                // CopyTo copies from the stream's current position to its end without rewinding
                // first, so a stream that has already been read adds an empty part.
                file.Stream.CopyTo(body);
                Write("\r\n");
            }

            // The closing delimiter carries two trailing hyphens, which ends the multipart body.
            Write($"--{boundary}--\r\n");
            return body.ToArray();
        }
    }
}
