using System.IO;
using System.Threading.Tasks;

namespace Parallax.Helpers
{
    public class FileNameHelper
    {
        /// <summary>
        /// Blocks on the async open, so failures arrive wrapped in AggregateException; a missing
        /// file gives null. The caller disposes the stream.
        /// </summary>
        public static Stream GetResourceFilename(string filename)
        {
            try
            {
                Task<Stream> streamTask = Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(filename);
                return streamTask.Result;
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex.InnerException is FileNotFoundException)
            {
                return null;
            }
        }
    }
}
