/*
 * Describes one file of a multipart upload: the file name sent in the form and the local path of
 * its content.
 */
namespace BaldrPatcher.Helpers
{
    public class FormFile
    {
        public string Name { get; set; }
        public string FilePath { get; set; }
    }
}
