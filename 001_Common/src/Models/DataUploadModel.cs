using System.IO;

namespace Common.Models
{
    /// <summary>
    /// One file part of a multipart/form-data upload: the form field name, the file name, its content
    /// type and the stream its bytes are read from.
    /// </summary>
    public class DataUploadModel
    {
        public string Name { get; set; }
        public string Filename { get; set; }
        public string ContentType { get; set; }
        public Stream Stream { get; set; }
    }
}
