using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SeltaVan
{
    /// <summary>
    /// Protocol logging: writes each request the gateway gets and each response it gives, with
    /// their headers and any text body, to the app log.
    /// </summary>
    public class LoggingHandler : DelegatingHandler
    {
        private static readonly string TAG = nameof(LoggingHandler);
        private readonly Logger logger = Logger.Instance;

        public LoggingHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            logger.LogInfo(TAG, $"Request:{System.Environment.NewLine}{request}{System.Environment.NewLine}{await ReadText(request.Content)}");
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
            logger.LogInfo(TAG, $"Response:{System.Environment.NewLine}{response}{System.Environment.NewLine}{await ReadText(response.Content)}");
            return response;
        }

        /// <summary>
        /// Only JSON and text bodies are read, so downloads keep streaming.
        /// </summary>
        private static async Task<string> ReadText(HttpContent content)
        {
            string mediaType = content?.Headers.ContentType?.MediaType;
            if (mediaType != null && (mediaType.Contains("json") || mediaType.StartsWith("text/")))
            {
                await content.LoadIntoBufferAsync();
                return await content.ReadAsStringAsync();
            }
            return string.Empty;
        }
    }
}
