/*
 * Groups lowercase file extensions, written without leading dots, into document, image, video and
 * audio categories. The private constructor prevents instances, so the arrays are reached only
 * through the type's static fields.
 */
namespace SOLROTIA.Database
{
   public class FileTypes
    {
        private FileTypes() { }

        public static string[] DocumentFileExtensions = new string[] { "css", "csv", "doc", "htm", "html", "log", "pdf", "pps", "ppt", "pptx", "rtf", "txt", "wks", "wpd", "wps", "xhtml", "xls", "xml", "docx", "xlsx" };
        public static string[] ImageFileExtensions = new string[] { "gif", "jpg", "png", "bmp", "tif", "jpeg", "mng", "pct", "psd", "psp" };
        public static string[] VideoFileExtensions = new string[] { "mpg", "wmv", "mov", "3gp", "asf", "asx", "avi", "mp4", "mpeg", "qt", "rm", "swf" };
        public static string[] AudioFileExtensions = new string[] { "mp3", "wav", "aac", "aif", "iff", "mid", "midi", "mpa", "ra", "ram", "wma", "m4a" };
    }
}
