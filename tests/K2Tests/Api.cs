/*
 * Gives tests one HTTP client aimed at the K2 server API, taken from K2API_URL or a local default,
 * with no proxy and a two-minute timeout, plus a blocking GET helper that returns the body as
 * text.
 */
using System.Net.Http;

namespace K2Tests
{
    /// <summary>
    /// The running servers that the README's start brings up
    /// </summary>
    internal static class Api
    {
        internal static readonly string K2ServerAPI = Environment.GetEnvironmentVariable("K2API_URL") ?? "http://127.0.0.1:5080";

        /// <summary>
        /// Five directory levels above the folder that holds the test binaries.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

        internal static readonly HttpClient Client = new HttpClient(new HttpClientHandler() { UseProxy = false }) { Timeout = TimeSpan.FromMinutes(2) };

        internal static string Get(string PathAndQuery)
        {
            return Client.GetStringAsync(K2ServerAPI + PathAndQuery).Result;
        }
    }
}
