// Stand-in for the maker's LP.Utilities library (not to be had): only what the controllers call.
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace LP.Utilities;

public static class RESTAPIWrapper
{
    public enum RESTType
    {
        POST
    }

    private static readonly HttpClient _client = new HttpClient();

    public static async Task<T> Call<T>(string baseUrl, string endPoint, string credential, string parameters, object body, RESTType type, Dictionary<string, string> headers, string authScheme)
    {
        var request = new HttpRequestMessage(new HttpMethod(type.ToString()), $"{baseUrl.TrimEnd('/')}/{endPoint}{parameters}")
        {
            Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
        };
        foreach (var header in headers)
        {
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        if (!string.IsNullOrEmpty(credential))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(authScheme, credential);
        }
        using var response = await _client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync())!;
    }
}
