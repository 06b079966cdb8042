/*
 * Extensions offered in the settings list, with their dot: all that the viewer opens, and the
 * suggested HEIF ones.
 */
namespace HeicViewer.Utils
{
    public static class FileExtensionsHelper
    {
        public static readonly string[] compressExtArray_ExtDefaultApp_All = Viewer.Types.Split(' ');

        public static readonly string[] compressExtArray_ExtDefaultApp_Suggest = { ".heic", ".heif", ".hif" };
    }
}
