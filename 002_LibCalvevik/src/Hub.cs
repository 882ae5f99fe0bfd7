using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace LibCalvevik
{
    /// <summary>
    /// Helpers for talking to the online leaderboard.
    /// </summary>
    public class Hub
    {
        /// <summary>
        /// Shared by all hub calls, with no trailing slash expected because callers add "/"
        /// themselves. The upload and JSON leaderboard methods treat null as "no hub configured".
        /// </summary>
        public static string urlBase { get; set; }

        /// <summary>
        /// The hub's On/Off setting; the ghost and hiscore auto-uploads run only while it is true.
        /// </summary>
        public static bool IsOnline { get; set; }

        public const string URL_UPLOAD_HIGHSCORE = "uploadhiscore.php";
        public const string URL_UPLOAD_GHOST = "uploadghost.php";
        public const string URL_GET_HIGHSCORES = "gethiscores.php";

        /// <summary>
        /// Starts an asynchronous request for a resource from the internet and returns response as a string.
        /// </summary>
        /// <param name="uri">URI of the Internet resource</param>
        /// <returns>The contents of the response</returns>
        /// <exception cref="System.NotSupportedException">
        /// Request method is overridden by an incompatible method.
        /// -or-
        /// The sendChunked property is true and the protocol version is 1.0.
        /// -or-
        /// The AllowWriteStreamBuffering property is false and either
        /// the ContentLength property is -1 or the SendChunked
        /// property is false for a POST or PUT request.
        /// </exception>
        /// <exception cref="System.ObjectDisposedException">
        /// In a .NET for Windows Store apps or a Portable Class Library, catch the base class exception,
        /// System.Net.WebException, instead.The Internet request was cancelled.
        /// The Abort() method was previously called.
        /// -or-The caller closes the stream being read from or to which data is being written.
        /// -or-The time-out period for the request expired.
        /// -or-An error occurs while processing the request.
        /// -or-The remote server returns an error. NOTE: If the status is SecureFailure,
        /// one of the ServerCertificateValidationCallback validations failed.
        /// </exception>
        public static async Task<string> GetAsync(string uri)
        {
            // A new request is made for every call; nothing is cached or reused between calls.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Sends the Windows user's default credentials, so hubs behind integrated
            // authentication still answer.
            request.Credentials = CredentialCache.DefaultCredentials;
            // Responses sent gzip- or deflate-compressed are expanded before reading, so callers
            // always get plain text.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // A non-success HTTP status makes GetResponseAsync throw a WebException. Callers that
            // want the error body have to read it from the exception's Response.
            using (WebResponse response = await request.GetResponseAsync())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // The reader detects the text encoding itself, falling back to UTF-8 when
                        // the response has no byte order mark.
                        return await reader.ReadToEndAsync();
                    }
                }
            }
        }
    }
}
