/*
 * Holds the display strings for one file entry along with its full path; every property starts as
 * an empty string.
 */
namespace AlveRa
{
    public class FileItem
    {
        public string Nombre { get; set; } = string.Empty;

        public string Fecha { get; set; } = string.Empty;

        public string Tamano { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;
    }
}
