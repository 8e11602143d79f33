/*
 * Drives the host loop the way Chrome does: framed JSON requests go through Program.Run on memory
 * streams, with a temporary Credentials folder and a ProviderClient over a handler written here,
 * which records what the code sent and answers as the service would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Under Mono, DPAPI makes the user's key pair on first use. Two test classes doing that at once in
// a new home folder make two pairs, and data protected with one no longer reads: run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SubtitulosEnEspanol.Tests {
    /// <summary>
    /// Answers each request with the reply that Answer gives, after recording the URL, the headers
    /// and the body in Seen.
    /// </summary>
    internal sealed class FakeService : HttpMessageHandler {
        /// <summary>
        /// One entry per request, in send order: the URL, the request headers as name=value pairs
        /// joined by spaces, then the body text. Tests compare whole entries or their starts, so
        /// this layout is part of what they check. Content headers such as Content-Type are not in
        /// request.Headers, so they never appear here.
        /// </summary>
        internal readonly List<string> Seen = new List<string>();
        private readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
        internal FakeService(Func<HttpRequestMessage, HttpResponseMessage> answer) { this.answer = answer; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            string headers = string.Join(" ", request.Headers.Select(header => header.Key + "=" + string.Join(",", header.Value)));
            // The entry is added before answer runs, so a request is recorded even when answer
            // throws, as in the failure test.
            Seen.Add(request.RequestUri + " " + headers + " " + request.Content.ReadAsStringAsync().Result);
            // answer runs synchronously. An exception it throws leaves SendAsync directly, which
            // is how the failure test stands in for network errors and timeouts.
            return Task.FromResult(answer(request));
        }
        internal static HttpResponseMessage Reply(int status, string json) {
            // The int is cast to HttpStatusCode, so codes with no named member, such as 456, still
            // go through unchanged.
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    public class HostTests {
        /// <summary>
        /// Each call gets its own folder named by a GUID's 32 hex digits, so no test sees keys
        /// saved by another.
        /// </summary>
        internal static Credentials NewKeys() { return new Credentials(Path.Combine(Path.GetTempPath(), "conector-tests", Guid.NewGuid().ToString("N"))); }

        /// <summary>
        /// The 4-byte length prefix comes from BitConverter and so uses the machine's byte order.
        /// It counts UTF-8 bytes, not characters. For example, "{}" becomes the bytes 02 00 00 00
        /// 7B 7D on a little-endian machine.
        /// </summary>
        internal static byte[] Frame(string json) { byte[] data = Encoding.UTF8.GetBytes(json); return BitConverter.GetBytes(data.Length).Concat(data).ToArray(); }

        /// <summary>
        /// Sends the requests through Program.Run and returns each framed reply, parsed.
        /// </summary>
        internal static List<Dictionary<string, object>> Serve(Credentials keys, HttpMessageHandler service, params string[] requests) {
            // All frames are joined into one input stream, so Program.Run handles the requests one
            // after another in a single session.
            return ServeBytes(keys, service, requests.SelectMany(Frame).ToArray());
        }

        internal static List<Dictionary<string, object>> ServeBytes(Credentials keys, HttpMessageHandler service, byte[] input) {
            var output = new MemoryStream();
            // The replies are read only after Run returns, so Run has to stop once the input is
            // used up.
            Program.Run(new MemoryStream(input), output, keys, new ProviderClient(new HttpClient(service)));
            var replies = new List<Dictionary<string, object>>();
            byte[] data = output.ToArray();
            // Each step moves past one reply frame: 4 bytes of length plus that many bytes of
            // JSON. For example, replies of 10 and 20 bytes start at 0 and 14, and the loop ends
            // at 38.
            for (int at = 0; at < data.Length; at += 4 + BitConverter.ToInt32(data, at)) {
                // The cast expects every reply to be a JSON object.
                replies.Add((Dictionary<string, object>)Program.Json.DeserializeObject(Encoding.UTF8.GetString(data, at + 4, BitConverter.ToInt32(data, at))));
            }
            return replies;
        }

        /// <summary>
        /// Used where no HTTP call should happen: any request makes the handler throw instead of
        /// answering.
        /// </summary>
        static FakeService Unused() { return new FakeService(request => { throw new InvalidOperationException("no request expected"); }); }

        /// <summary>
        /// A translate request from English into Spanish.
        /// </summary>
        static string TranslateRequest(string provider, params string[] texts) { return Program.Json.Serialize(new { op = "translate", provider, texts, from = "en", to = "es" }); }

        /// <summary>
        /// A JSON array comes back as object[], so each element is cast to string.
        /// </summary>
        static string[] Texts(Dictionary<string, object> reply) { return ((object[])reply["translations"]).Cast<string>().ToArray(); }

        [Fact]
        public void StatusTellsWhetherAKeyIsStored() {
            Credentials keys = NewKeys();
            // A status request must answer without reaching the network, which Unused enforces.
            // The same folder then reports true once a key is saved.
            Assert.Equal(false, Serve(keys, Unused(), "{\"op\":\"status\",\"provider\":\"deepl\"}")[0]["configured"]);
            keys.Save("deepl", new Credential { Key = "deepl-key-1", Location = "" });
            Assert.Equal(true, Serve(keys, Unused(), "{\"op\":\"status\",\"provider\":\"deepl\"}")[0]["configured"]);
        }

        [Fact]
        public void MigrateStoresAFreeDeepLKeyOnlyOnce() {
            Credentials keys = NewKeys();
            // Both requests run in one session. The first key, which ends in ":fx", is accepted.
            // The second is refused with "credential", and the first key is left in place.
            var replies = Serve(keys, Unused(), "{\"op\":\"migrate\",\"provider\":\"deepl\",\"key\":\"deepl-key-1:fx\"}", "{\"op\":\"migrate\",\"provider\":\"deepl\",\"key\":\"deepl-key-2\"}");
            Assert.Equal(true, replies[0]["ok"]);
            Assert.Equal("credential", replies[1]["code"]);
            Credential stored = keys.Read("deepl");
            Assert.Equal("deepl-key-1:fx", stored.Key);
            Assert.Equal("free", stored.Location);
        }

        [Fact]
        public void TranslateThroughTheDirectServices() {
            Credentials keys = NewKeys();
            keys.Save("azure", new Credential { Key = "azure-key-1", Location = "westeurope" });
            keys.Save("deepl", new Credential { Key = "deepl-key-1:fx", Location = "free" });
            keys.Save("googleCloud", new Credential { Key = "google-key-1", Location = "" });
            // The reply is chosen by host. The default branch serves the Google host.
            var service = new FakeService(request => {
                switch (request.RequestUri.Host) {
                    case "api.cognitive.microsofttranslator.com": return FakeService.Reply(200, "[{\"translations\":[{\"text\":\"Hola\",\"to\":\"es\"}]}]");
                    case "api-free.deepl.com": return FakeService.Reply(200, "{\"translations\":[{\"detected_source_language\":\"EN\",\"text\":\"Hola\"}]}");
                    default: return FakeService.Reply(200, "{\"data\":{\"translations\":[{\"translatedText\":\"Hola &amp; adi&#243;s\"}]}}");
                }
            });
            var replies = Serve(keys, service,
                "{\"op\":\"translate\",\"provider\":\"azure\",\"texts\":[\"Hello\"],\"from\":\"zh\",\"to\":\"es\"}",
                "{\"op\":\"translate\",\"provider\":\"deepl\",\"texts\":[\"Hello\"],\"from\":\"pt-BR\",\"to\":\"es\"}",
                "{\"op\":\"translate\",\"provider\":\"googleCloud\",\"texts\":[\"Hello\"],\"from\":\"auto\",\"to\":\"es\"}");
            Assert.Equal(new[] { "Hola" }, Texts(replies[0]));
            Assert.Equal(new[] { "Hola" }, Texts(replies[1]));
            Assert.Equal(new[] { "Hola & adiós" }, Texts(replies[2]));
            // The recorded requests show how language codes are mapped. "zh" reaches Azure as
            // "zh-Hans", "pt-BR" reaches DeepL as source "PT", and the target there is upper-cased
            // to "ES". For Google, "auto" sends no source field and the format is "text".
            Assert.Equal(new[] {
                "https://api.cognitive.microsofttranslator.com/translate?api-version=3.0&to=es&from=zh-Hans Ocp-Apim-Subscription-Key=azure-key-1 Ocp-Apim-Subscription-Region=westeurope [{\"Text\":\"Hello\"}]",
                "https://api-free.deepl.com/v2/translate Authorization=DeepL-Auth-Key deepl-key-1:fx {\"text\":[\"Hello\"],\"target_lang\":\"ES\",\"source_lang\":\"PT\"}",
                "https://translation.googleapis.com/language/translate/v2 x-goog-api-key=google-key-1 {\"q\":[\"Hello\"],\"target\":\"es\",\"format\":\"text\"}"
            }, service.Seen);
        }

        [Fact]
        public void TranslateThroughTheContextualServices() {
            Credentials keys = NewKeys();
            foreach (string provider in new[] { "openrouter", "openai", "claude" }) keys.Save(provider, new Credential { Key = provider + "-key-1", Location = "" });
            string payload = Program.Json.Serialize(Program.Json.Serialize(new { translations = new[] { new { id = 1, text = "Adiós" }, new { id = 0, text = " Hola " } } }));
            var service = new FakeService(request => {
                switch (request.RequestUri.Host) {
                    case "openrouter.ai": return FakeService.Reply(200, "{\"choices\":[{\"finish_reason\":\"stop\",\"message\":{\"content\":" + payload + "}}],\"usage\":{\"cost\":0.0012}}");
                    case "api.openai.com": return FakeService.Reply(200, "{\"choices\":[{\"finish_reason\":\"stop\",\"message\":{\"content\":" + payload + ",\"refusal\":null}}]}");
                    default: return FakeService.Reply(200, "{\"content\":[{\"type\":\"text\",\"text\":" + payload + "}],\"stop_reason\":\"end_turn\"}");
                }
            });
            // contexts holds a [before, after] pair for each text. "Hello" has "Bye" after it and
            // "Bye" has "Hello" before it. An empty string means no neighbour.
            var replies = Serve(keys, service, new[] { "openrouter", "openai", "claude" }.Select(provider =>
                "{\"op\":\"translate\",\"provider\":\"" + provider + "\",\"texts\":[\"Hello\",\"Bye\"],\"contexts\":[[\"\",\"Bye\"],[\"Hello\",\"\"]],\"from\":\"en\",\"to\":\"es\"}").ToArray());
            foreach (var reply in replies) Assert.Equal(new[] { "Hola", "Adiós" }, Texts(reply));
            Assert.Equal(0.0012m, replies[0]["costUsd"]);
            Assert.Null(replies[1]["costUsd"]);
            Assert.Null(replies[2]["costUsd"]);
            // Each line and context is sent once, and the subtitles point at them by index.
            string content = Program.Json.Serialize("{\"source\":\"en\",\"target\":\"es-ES\",\"fragments\":[\"Hello\",\"Bye\"],\"subtitles\":[{\"id\":0,\"fragment\":0,\"before\":null,\"after\":1},{\"id\":1,\"fragment\":1,\"before\":0,\"after\":null}]}");
            Assert.StartsWith("https://openrouter.ai/api/v1/chat/completions Authorization=Bearer openrouter-key-1 ", service.Seen[0]);
            Assert.StartsWith("https://api.openai.com/v1/chat/completions Authorization=Bearer openai-key-1 ", service.Seen[1]);
            Assert.StartsWith("https://api.anthropic.com/v1/messages x-api-key=claude-key-1 anthropic-version=2023-06-01 ", service.Seen[2]);
            // Every provider must get the same user message. In it, the text and context strings
            // are listed once as fragments, each subtitle points at them by index, an empty
            // context becomes null, and the target "es" is sent as "es-ES".
            Assert.All(service.Seen, seen => Assert.Contains("{\"role\":\"user\",\"content\":" + content + "}", seen));
        }

        [Fact]
        public void SpeakReturnsTheSynthesizedAudio() {
            Credentials keys = NewKeys();
            keys.Save("azureSpeech", new Credential { Key = "speech-key-1", Location = "westeurope" });
            // Audio comes back as raw bytes rather than JSON.
            var service = new FakeService(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[] { 1, 2, 3 }) });
            var reply = Serve(keys, service, "{\"op\":\"speak\",\"provider\":\"azureSpeech\",\"text\":\"Tom & Jerry\",\"role\":\"hombre\",\"rate\":1.2}")[0];
            // "AQID" is the Base64 form of the bytes 1, 2, 3.
            Assert.Equal("AQID", reply["audio"]);
            // The Azure region saved with the key becomes the first part of the host name.
            Assert.StartsWith("https://westeurope.tts.speech.microsoft.com/cognitiveservices/v1 Ocp-Apim-Subscription-Key=speech-key-1 X-Microsoft-OutputFormat=audio-24khz-48kbitrate-mono-mp3 ", service.Seen[0]);
            // The request body is SSML. The role "hombre" picks the voice, a rate of 1.2 becomes
            // "+20%", and "&" in the text is escaped as "&amp;".
            Assert.EndsWith("<voice name='es-ES-AlvaroNeural'><prosody rate='+20%' pitch='0%'>Tom &amp; Jerry</prosody></voice></speak>", service.Seen[0]);
        }

        /// <summary>
        /// The mapping depends on the provider: status 500 becomes "provider" for deepl but
        /// "response" for claude. The body is always "{}".
        /// </summary>
        [Theory]
        [InlineData("azure", 403, "authorization")]
        [InlineData("googleCloud", 429, "rate")]
        [InlineData("deepl", 456, "quota")]
        [InlineData("deepl", 500, "provider")]
        [InlineData("openrouter", 401, "authorization")]
        [InlineData("openrouter", 402, "credit")]
        [InlineData("openrouter", 404, "routing")]
        [InlineData("openai", 429, "rate")]
        [InlineData("claude", 500, "response")]
        public void HttpStatusBecomesACode(string provider, int status, string code) {
            Credentials keys = NewKeys();
            keys.Save(provider, new Credential { Key = "provider-key-1", Location = "" });
            var reply = Serve(keys, new FakeService(request => FakeService.Reply(status, "{}")), TranslateRequest(provider, "Hello"))[0];
            Assert.Equal(false, reply["ok"]);
            Assert.Equal(code, reply["code"]);
        }

        /// <summary>
        /// Each row makes the reply fail a check. "0" answers only one of two texts, and "0,0"
        /// repeats an id. "length" and "max_tokens" mark a cut-off reply. A non-empty refusal marks
        /// a declined reply. Every row expects "response".
        /// </summary>
        [Theory]
        [InlineData("openai", "stop", "0", "")]
        [InlineData("openrouter", "stop", "0,0", "")]
        [InlineData("openai", "length", "0,1", "")]
        [InlineData("claude", "max_tokens", "0,1", "")]
        [InlineData("openai", "stop", "0,1", "No puedo ayudar con eso.")]
        public void IncompleteContextualRepliesAreRejected(string provider, string stop, string ids, string refusal) {
            Credentials keys = NewKeys();
            keys.Save(provider, new Credential { Key = "provider-key-1", Location = "" });
            string content = Program.Json.Serialize(new { translations = ids.Split(',').Select(id => new { id = int.Parse(id), text = "Hola" }) });
            // Claude replies use content blocks and stop_reason. The other providers use choices
            // with finish_reason and a refusal, which is an empty string in most rows.
            string body = provider == "claude" ? Program.Json.Serialize(new { content = new[] { new { type = "text", text = content } }, stop_reason = stop })
                : Program.Json.Serialize(new { choices = new[] { new { finish_reason = stop, message = new { content, refusal } } } });
            // Two texts are sent, so a complete reply needs ids 0 and 1.
            var reply = Serve(keys, new FakeService(request => FakeService.Reply(200, body)), TranslateRequest(provider, "Hello", "Bye"))[0];
            Assert.Equal("response", reply["code"]);
        }

        [Fact]
        public void ABlankLineRejectsTheBatchBeforeAnyRequest() {
            Credentials keys = NewKeys();
            keys.Save("deepl", new Credential { Key = "deepl-key-1", Location = "" });
            keys.Save("openrouter", new Credential { Key = "openrouter-key-1", Location = "" });
            // The second text is only a space. Both providers answer "input", and Unused confirms
            // that no request went out.
            var replies = Serve(keys, Unused(),
                TranslateRequest("deepl", "Hello", " "),
                TranslateRequest("openrouter", "Hello", " "));
            Assert.All(replies, reply => Assert.Equal("input", reply["code"]));
        }

        [Fact]
        public void FailuresAnswerWithACodeAndTheLoopKeepsServing() {
            Credentials keys = NewKeys();
            keys.Save("deepl", new Credential { Key = "deepl-key-1", Location = "" });
            keys.Save("googleCloud", new Credential { Key = "google-key-1", Location = "" });
            // The deepl key has no ":fx", so it goes to api.deepl.com and fails as unreachable.
            // Every other host sees a cancelled task.
            var service = new FakeService(request => {
                if (request.RequestUri.Host == "api.deepl.com") throw new HttpRequestException("unreachable");
                throw new TaskCanceledException();
            });
            // In order: broken JSON with a missing colon, status for a provider with no key,
            // delete, status for an unknown provider, and two translations. Four zero bytes
            // follow, then one more request.
            byte[] input = Frame("{\"op\" \"status\"}").Concat(Frame("{\"op\":\"status\",\"provider\":\"claude\"}"))
                .Concat(Frame("{\"op\":\"delete\",\"provider\":\"deepl\"}")).Concat(Frame("{\"op\":\"status\",\"provider\":\"bing\"}"))
                .Concat(Frame(TranslateRequest("deepl", "Hello")))
                .Concat(Frame(TranslateRequest("googleCloud", "Hello")))
                .Concat(new byte[4]).Concat(Frame("{\"op\":\"status\",\"provider\":\"claude\"}")).ToArray();
            var replies = ServeBytes(keys, service, input);
            // The zero length ends the loop, so the last request gets no reply.
            Assert.Equal(new object[] { "connector", null, "input", "provider", "network", "timeout" }, replies.Select(reply => reply.ContainsKey("code") ? reply["code"] : null));
            Assert.Equal(false, replies[1]["configured"]);
        }
    }
}
