/*
 * Wraps text, file and HTTP content reads in methods that take a CancellationToken, checking it
 * only before and after each read, so a read already running is not interrupted.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Compatibility
{
    public static class IoCompat
    {
        public static async Task<string> ReadToEndAsync(TextReader reader,System.Threading.CancellationToken cancellationToken)
        {
            Guard.NotNull(reader,"reader");
            cancellationToken.ThrowIfCancellationRequested();
            var text=await reader.ReadToEndAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return text;
        }
        public static async Task<string> ReadAllTextAsync(string path,System.Threading.CancellationToken cancellationToken)
        {
            // Opens the file for asynchronous reading and lets other readers share it; both the
            // stream and the reader are disposed when the text is returned.
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,4096,true))
            using(var reader=new StreamReader(stream,System.Text.Encoding.UTF8,true,4096,false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var text=await reader.ReadToEndAsync().ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                return text;
            }
        }
        public static async Task<Stream> ReadAsStreamAsync(HttpContent content,System.Threading.CancellationToken cancellationToken)
        {
            Guard.NotNull(content,"content");
            cancellationToken.ThrowIfCancellationRequested();
            var stream=await content.ReadAsStreamAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The returned stream belongs to the caller to dispose.
            return stream;
        }
    }
}
