using System.IO;
using System.Threading.Tasks;

namespace Parallax.Helpers
{
    public class FileNameHelper
    {
        /// <summary>
        /// Blocks on the async open, so failures arrive wrapped in AggregateException. The caller
        /// disposes the stream.
        /// </summary>
        public static Stream GetResourceFilename(string filename)
        {
            Task<Stream> streamTask = Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(filename);
            return streamTask.Result;
        }
    }
}
