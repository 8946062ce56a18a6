using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Validates an Access Key against the chat-completion gateway.
///
/// Sends one minimal, non-streaming chat completion with the candidate key and classifies the
/// response into three outcomes. The model and the timeout are fixed here; callers can neither
/// choose nor weaken them, and no key is retained. The gateway's base address comes from the
/// QUADATEC_GATEWAY environment variable, by default https://gateway.example.
/// </summary>
public static class GatewayKeyCheck {
    private static readonly HttpClient Client;

    /// <summary>
    /// Redirects are not followed, so a 3xx status falls through to Unavailable instead of
    /// re-sending the key elsewhere.
    /// </summary>
    static GatewayKeyCheck() {
        HttpClientHandler handler = new HttpClientHandler();
        handler.AllowAutoRedirect = false;       // never follow a redirect (Location is spoofable)
        handler.UseCookies        = false;       // no cookie jar to persist the key into
        Client = new HttpClient(handler);
        // A timeout surfaces as OperationCanceledException and is reported as Unavailable.
        Client.Timeout = TimeSpan.FromSeconds(15);
        // Responses are capped at 64 KiB; a larger one fails the request and ends as Unavailable.
        Client.MaxResponseContentBufferSize = 65536L;

        // SecurityProtocolType.Tls12 is absent on .NET 4.0; add it without disturbing earlier protocols.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
    }

    [DataContract]
    private sealed class Message  {
        [DataMember(Name = "role")]    public string   Role    { get; set; }
        [DataMember(Name = "content")] public string   Content { get; set; }
    }
    [DataContract]
    private sealed class Choice   { [DataMember(Name = "message")] public Message  Message { get; set; } }
    [DataContract]
    private sealed class Completion { [DataMember(Name = "choices")] public Choice[] Choices { get; set; } }

    /// <summary>
    /// Only a 401 yields Rejected; network failures, timeouts and format errors all yield
    /// Unavailable.
    /// </summary>
    public static async Task<GatewayKeyCheckResult> CheckAsync(string key) {
        try {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, (Environment.GetEnvironmentVariable("QUADATEC_GATEWAY") ?? "https://gateway.example") + "/v1/chat/completions")) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                request.Content = new StringContent("{\"model\":\"cx/gpt-6.2-sol\",\"stream\":false,\"messages\":[{\"role\":\"user\",\"content\":\"Reply with READY\"}]}",
                    Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    int status = (int) response.StatusCode;
                    string body = null;
                    // Only a 200 body is read; every other status reaches Classify with a null
                    // body.
                    if (status == 200)
                        body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return Classify(status, body);
                }
            }
        } catch (HttpRequestException) {
            return GatewayKeyCheckResult.Unavailable;
        } catch (OperationCanceledException) {
            return GatewayKeyCheckResult.Unavailable;   // timeout is never a rejection
        } catch (FormatException) {
            return GatewayKeyCheckResult.Unavailable;
        }
    }

    /// <summary>
    /// A 200 with body {"choices":[]} gives Unavailable, because Accepted needs at least one
    /// non-blank reply.
    /// </summary>
    public static GatewayKeyCheckResult Classify(int status, string body) {
        if (status == 401)
            return GatewayKeyCheckResult.Rejected;
        if (status != 200 || string.IsNullOrEmpty(body))
            return GatewayKeyCheckResult.Unavailable;

        try {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(body))) {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Completion));
                Completion completion = (Completion) serializer.ReadObject(stream);
                if (completion != null && completion.Choices != null) {
                    foreach (Choice choice in completion.Choices) {
                        // The role match is exact and case-sensitive, so "Assistant" does not
                        // count.
                        if (choice != null && choice.Message != null && choice.Message.Role == "assistant"
                            && !string.IsNullOrWhiteSpace(choice.Message.Content))
                            return GatewayKeyCheckResult.Accepted;
                    }
                }
            }
        } catch (SerializationException) {
            // fall through to Unavailable
        }
        // Malformed JSON and replies without usable content both end here.
        return GatewayKeyCheckResult.Unavailable;
    }
}

public enum GatewayKeyCheckResult {
    Accepted = 0,
    Rejected = 1,
    ModelDenied = 2,
    Unavailable = 3
}
