namespace Common.Models
{
    /// <summary>
    /// A file name mask ('*' and '?' wildcards) of the flash files that belong to a program number.
    /// </summary>
    public class ActivationMaskModel
    {
        public ushort ProgramNumber { get; set; }
        public string Mask { get; set; }
    }
}
