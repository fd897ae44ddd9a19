namespace WPFUpload
{
    /// <summary>
    /// One item of the upload server's JSON reply: the name of an accepted file and its size in KB.
    /// </summary>
    public class FileDesc
    {
        public string name { get; set; }
        public long size { get; set; }
    }
}
