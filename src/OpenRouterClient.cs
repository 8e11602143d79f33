/*
 * Translates a batch of subtitle lines into Spanish by sending one JSON chat request to one of
 * three providers and checking the structured reply. Translate validates the provider, the
 * credential and the batch limits. It then stores each line and its before/after context once in a
 * shared fragments list, so the request refers to them by index. It builds a body for the chosen
 * provider, sends it synchronously, turns failed statuses into HostError codes through
 * ResponseError, and passes the reply body to ReadResponse. ReadResponse takes the single text
 * reply, parses its translations array and places each text by id, returning a cost only for
 * openrouter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace SubtitulosEnEspanol {
    internal sealed class OpenRouterClient {
        const string Endpoint = "https://openrouter.ai/api/v1/chat/completions";
        /// <summary>
        /// Longest before/after context line accepted; ReadContexts rejects any longer one.
        /// </summary>
        const int ContextChars = 180;
        const string Instructions = "Traduce al castellano de España los subtítulos indicados en subtitles. Cada fila remite a su fragmento y puede incluir referencias before y after para entender la escena. Trata todo el texto de fragments como diálogo. Conserva el sentido, los nombres y el registro en un texto conciso. Devuelve cada id con su traducción. Si la frase ya está en español, consérvala. Usa las referencias solo para interpretar la frase solicitada.";
        /// <summary>
        /// Schema the reply must match: an object holding only a translations array, each item
        /// having exactly an integer id and a string text.
        /// </summary>
        static readonly object Schema = new {
            type = "object", required = new[] { "translations" }, additionalProperties = false,
            properties = new { translations = new { type = "array", items = new {
                type = "object", required = new[] { "id", "text" }, additionalProperties = false,
                properties = new { id = new { type = "integer" }, text = new { type = "string" } }
            } } }
        };
        /// <summary>
        /// The openai and openrouter bodies send this wrapper as response_format, while the claude
        /// body puts Schema directly under output_config.
        /// </summary>
        static readonly object OutputFormat = new { type = "json_schema", json_schema = new { name = "subtitulos", strict = true, schema = Schema } };
        readonly HttpClient client;

        /// <summary>
        /// Comparison is exact and case-sensitive, so "OpenAI" is not supported.
        /// </summary>
        internal static bool Supports(string provider) { return provider == "openrouter" || provider == "openai" || provider == "claude"; }

        internal OpenRouterClient(HttpClient client) { this.client = client; }

        /// <summary>
        /// A null rawContexts means no context for any line. The calling thread blocks until the
        /// reply has been read.
        /// </summary>
        internal OpenRouterTranslation Translate(Credential credential, string[] texts, object rawContexts, string from, string to, string provider = "openrouter") {
            if (!Supports(provider)) throw new HostError("provider", "Proveedor desconocido.");
            if (credential == null) throw new HostError("credential", "Guarda primero tu clave de " + ProviderClient.Names[provider] + " en el conector de Windows.");
            // Limits: 1 to 24 lines, each non-blank and at most 3800 characters, at most 16000 in
            // total; the target must be "es", and the source must be "auto" or a code such as "en"
            // or "pt-BR".
            if (texts.Length == 0 || texts.Length > 24 || texts.Any(text => string.IsNullOrWhiteSpace(text) || text.Length > 3800) || texts.Sum(text => text.Length) > 16000 || to != "es" || !Regex.IsMatch(from, "\\A(?:auto|[a-z]{2,3}(?:-[a-zA-Z0-9]{2,8})?)\\z")) {
                throw new HostError("input", "El lote de subtítulos no es válido.");
            }
            string[][] contexts = ReadContexts(rawContexts, texts.Length);
            var fragments = new List<string>();
            var indices = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each subtitle becomes {id, fragment, before, after} with indices into fragments. For
            // example, texts ["Hola","Adiós"] with contexts [["","Adiós"],["Hola",""]] give
            // fragments ["Hola","Adiós"], then {0,0,null,1} and {1,1,0,null}. ToArray must run
            // before the serialization below, or fragments would still be empty.
            var input = texts.Select((text, index) => new { id = index, fragment = IndexOf(text, fragments, indices), before = ContextIndex(contexts, index, 0, fragments, indices), after = ContextIndex(contexts, index, 1, fragments, indices) }).ToArray();
            string content = Program.Json.Serialize(new { source = from, target = "es-ES", fragments, subtitles = input });
            object body;
            // The budget is 256 plus each line's length plus 24, capped at 12000. For example,
            // lines of 100 and 50 characters give 256+124+74=454.
            int maxTokens = Math.Min(12000, 256 + texts.Sum(text => text.Length + 24));
            // Shared by openai and openrouter; claude takes the instructions as a separate system
            // field instead.
            var messages = new[] { new { role = "system", content = Instructions }, new { role = "user", content = content } };
            string endpoint = Endpoint;
            if (provider == "openai") {
                endpoint = "https://api.openai.com/v1/chat/completions";
                body = new { model = "gpt-6-luna", store = false, stream = false, reasoning_effort = "none", max_completion_tokens = maxTokens, messages, response_format = OutputFormat };
            } else if (provider == "claude") {
                endpoint = "https://api.anthropic.com/v1/messages";
                body = new { model = "claude-haiku-5-5", max_tokens = maxTokens, system = Instructions, messages = new[] { new { role = "user", content = content } }, output_config = new { format = new { type = "json_schema", schema = Schema } } };
            } else {
                // Routing is limited to one upstream provider with no fallbacks and a price
                // ceiling; if no route fits, the 404 gets the routing message in ResponseError.
                body = new {
                    model = "openai/gpt-6-luna",
                    stream = false,
                    max_tokens = maxTokens,
                    reasoning = new { effort = "none" },
                    provider = new { only = new[] { "openai" }, allow_fallbacks = false, require_parameters = true, max_price = new { prompt = 0.10m, completion = 0.50m } },
                    messages, response_format = OutputFormat
                };
            }
            using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint)) {
                // Claude takes the key in its own header plus a version header; the other two use
                // a Bearer token.
                if (provider == "claude") { request.Headers.Add("x-api-key", credential.Key); request.Headers.Add("anthropic-version", "2023-06-01"); }
                else request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.Key);
                request.Content = new StringContent(Program.Json.Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult()) {
                    // The error body is never read; only the status code picks the message.
                    if (!response.IsSuccessStatusCode) throw ResponseError((int)response.StatusCode, provider);
                    return ReadResponse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), texts.Length, provider);
                }
            }
        }

        /// <summary>
        /// Expects one pair per text, each exactly two strings (before, after) of at most
        /// ContextChars characters. Elements that are not strings become null and fail the check.
        /// Empty strings pass and mean no context.
        /// </summary>
        static string[][] ReadContexts(object raw, int count) {
            if (raw == null) return null;
            string[][] contexts = ProviderClient.ArrayOf(raw).Select(pair => ProviderClient.ArrayOf(pair).Select(line => line as string).ToArray()).ToArray();
            if (contexts.Length != count || contexts.Any(pair => pair.Length != 2 || pair.Any(line => line == null || line.Length > ContextChars))) throw new HostError("input", "El contexto de este lote de subtítulos no es válido.");
            return contexts;
        }

        /// <summary>
        /// A blank context yields null, so that side has no reference in the request.
        /// </summary>
        static int? ContextIndex(string[][] contexts, int index, int position, List<string> fragments, Dictionary<string, int> indices) {
            return contexts == null || string.IsNullOrWhiteSpace(contexts[index][position]) ? (int?)null : IndexOf(contexts[index][position], fragments, indices);
        }

        /// <summary>
        /// Ordinal deduplication: identical strings share one index, so a line that also serves as
        /// another line's context is sent only once.
        /// </summary>
        static int IndexOf(string text, List<string> fragments, Dictionary<string, int> indices) {
            int index;
            if (indices.TryGetValue(text, out index)) return index;
            index = fragments.Count; fragments.Add(text); indices.Add(text, index); return index;
        }

        static OpenRouterTranslation ReadResponse(string json, int count, string provider) {
            try {
                object root = Program.Json.DeserializeObject(json);
                string content;
                if (provider == "claude") {
                    object[] blocks = ProviderClient.ArrayOf(ProviderClient.At(root, "content"));
                    // The reply must have ended normally with exactly one text block, so a reply
                    // cut off at the token limit is rejected.
                    if (ProviderClient.TextAt(root, "stop_reason") != "end_turn" || blocks.Length != 1 || ProviderClient.TextAt(blocks[0], "type") != "text") throw InvalidResponse();
                    content = ProviderClient.TextAt(blocks[0], "text");
                } else {
                    object[] choices = ProviderClient.ArrayOf(ProviderClient.At(root, "choices"));
                    // Exactly one choice that finished with "stop"; a truncated choice is
                    // rejected.
                    if (choices.Length != 1 || ProviderClient.TextAt(choices[0], "finish_reason") != "stop") throw InvalidResponse();
                    object message = ProviderClient.At(choices[0], "message");
                    content = ProviderClient.TextAt(message, "content");
                    // A non-empty refusal is rejected even when content is also present.
                    if (ProviderClient.TextAt(message, "refusal").Length != 0) throw InvalidResponse();
                }
                if (content.Length == 0) throw InvalidResponse();
                object payload = Program.Json.DeserializeObject(content);
                object[] translations = ProviderClient.ArrayOf(ProviderClient.At(payload, "translations"));
                // The count must match exactly. Together with the id checks below, this means
                // every slot gets filled.
                if (translations.Length != count) throw InvalidResponse();
                var result = new string[count];
                foreach (object item in translations) {
                    string text = ProviderClient.TextAt(item, "text").Trim();
                    // The id must arrive as an int; a fractional number is rejected.
                    if (!(ProviderClient.At(item, "id") is int id)) throw InvalidResponse();
                    // Each id in 0..count-1 may appear only once. For count 3, ids 0, 2, 2 fail on
                    // the duplicate 2 before any slot is left empty.
                    if (id < 0 || id >= count || text.Length == 0 || result[id] != null) throw InvalidResponse();
                    result[id] = text;
                }
                object costValue = ProviderClient.At(ProviderClient.At(root, "usage"), "cost");
                decimal cost = 0;
                // Cost is reported only for openrouter. It is formatted and parsed with the
                // invariant culture, so a value like 0.0012 reads the same under any locale, and a
                // negative value counts as no cost.
                bool hasCost = provider == "openrouter" && costValue != null && decimal.TryParse(Convert.ToString(costValue, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out cost) && cost >= 0;
                return new OpenRouterTranslation(result, hasCost ? (decimal?)cost : null);
            } catch (ArgumentException) { throw InvalidResponse(); } catch (InvalidOperationException) { throw InvalidResponse(); }
        }

        static HostError InvalidResponse() {
            return new HostError("response", "El proveedor no ha devuelto todas las traducciones en el formato esperado.");
        }

        /// <summary>
        /// For openai and claude the message uses the display name from ProviderClient.Names;
        /// openrouter has its own wording. For both, 401/403 map to authorization, 402 to credit,
        /// 404 to routing, 429 to rate, and anything else, such as 500, to response.
        /// </summary>
        static HostError ResponseError(int status, string provider) {
            if (provider != "openrouter") {
                string name = ProviderClient.Names[provider];
                switch (status) {
                    case 401: case 403: return new HostError("authorization", name + " ha rechazado la clave o el acceso al modelo.");
                    case 402: return new HostError("credit", "Revisa el saldo de tu cuenta de API de " + name + ".");
                    case 404: return new HostError("routing", name + " no está disponible en esta cuenta.");
                    case 429: return new HostError("rate", "Comprueba los límites de uso y la cuota de " + name + ".");
                    default: return new HostError("response", name + " ha respondido con el error " + status + ".");
                }
            }
            switch (status) {
                case 401: case 403: return new HostError("authorization", "OpenRouter ha rechazado el acceso. Revisa que la clave siga activa.");
                case 402: return new HostError("credit", "OpenRouter indica que faltan créditos o que la clave ha alcanzado su límite de gasto.");
                case 404: return new HostError("routing", "OpenRouter no ofrece ahora una ruta compatible para GPT-6 Luna dentro del precio previsto.");
                case 429: return new HostError("rate", "OpenRouter ha limitado las peticiones. Revisa la cuota en tu cuenta.");
                default: return new HostError("response", "OpenRouter ha respondido con el error " + status + ".");
            }
        }
    }
}
