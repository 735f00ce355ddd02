namespace NordeLix;

using System.Net.Http;
using System.Text;

/// <summary>
/// Plain HTTP requests. A network failure throws; callers catch it.
/// </summary>
internal static class HttpUtils
{
    private static readonly HttpClient Client = new();

    internal static Task<string> HttpGetAsync(string url) => Client.GetStringAsync(url);

    internal static Task<HttpResponseMessage> HttpPostAsync(string url, string jsonBody) =>
        Client.PostAsync(url, new StringContent(jsonBody, Encoding.UTF8, "application/json"));
}
