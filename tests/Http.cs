/*
 * Extension helpers that tests use to reach the running backend over HTTP. Client starts the
 * factory's server and returns a client bound to its URL. GetJsonAsync and PostJsonAsync parse
 * each response body as a JToken whatever the status code, so error bodies can be checked when
 * they are JSON. WaitForAsync polls an async condition until it holds or a deadline passes.
 */
using Newtonsoft.Json.Linq;

namespace JALRINIX.Backend.Tests;

/// <summary>Calls the program over HTTP as a user would, and reads the JSON it answers.</summary>
public static class Http
{
    /// <summary>
    /// Calls StartServer on each call and returns a new HttpClient each time, so each test class
    /// keeps its own client.
    /// </summary>
    public static HttpClient Client(this BackendFactory factory)
    {
        factory.StartServer();
        return new HttpClient { BaseAddress = new Uri(factory.Url) };
    }

    public static async Task<JToken> GetJsonAsync(this HttpClient client, string url)
    {
        // The status code is not checked. A body that is not JSON makes JToken.Parse throw.
        var response = await client.GetAsync(url);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    public static async Task<JToken> PostJsonAsync(this HttpClient client, string url, object json = null)
    {
        // With no object, an empty form body is sent so the POST still carries content. Otherwise
        // the object is serialized with Newtonsoft, keeping property names as written in the
        // anonymous object.
        HttpContent content = json == null ? new FormUrlEncodedContent(new Dictionary<string, string>())
            : new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(json), System.Text.Encoding.UTF8, "application/json");
        var response = await client.PostAsync(url, content);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The condition is always evaluated at least once, and the deadline is checked only after a
    /// false result. An exception thrown by the condition ends the wait. With the default of 20 s
    /// and 100 ms pauses, that makes about 200 tries.
    /// </summary>
    public static async Task WaitForAsync(Func<Task<bool>> condition, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.Now > until) throw new TimeoutException("The condition was not met in time");
            await Task.Delay(100);
        }
    }
}
