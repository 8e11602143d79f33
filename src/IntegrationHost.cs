/*
 * Runs either as a Chrome native messaging host that answers length-prefixed JSON requests from
 * the extension, or as a small Windows Forms app that installs that host or stores one provider
 * key. In host mode, Main builds one HttpClient, Run reads each request, and Handle dispatches on
 * its "op" and "provider" fields; any exception becomes an error object with a short code.
 * Credentials keeps one DPAPI-encrypted JSON file per provider under the user's local app data
 * folder. KeyForm writes those files and the host reads them. ProviderClient checks a batch, calls
 * the chosen translation or speech service, and maps HTTP failures to HostError codes.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SubtitulosEnEspanol {
    /// <summary>
    /// Carries a short machine-readable Code, which Run sends as "code", beside the Spanish message
    /// shown to the user.
    /// </summary>
    internal sealed class HostError : Exception {
        internal readonly string Code;
        internal HostError(string code, string message) : base(message) { Code = code; }
    }

    internal static class Program {
        internal const string HostName = "ai.valtario.subtitulos";
        internal const string StoreId = "lkmeiocpmbfngmhaghepbhjbpabcikdo";
        /// <summary>
        /// One cap bounds incoming request size, JSON length and buffered HTTP response bodies.
        /// </summary>
        private const int MessageLimit = 512 * 1024;
        /// <summary>
        /// RecursionLimit bounds how deeply nested a request may be before deserialization throws.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = MessageLimit, RecursionLimit = 32 };
        /// <summary>
        /// Per-user folder that holds the installed executable, the manifest and the credentials
        /// directory.
        /// </summary>
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SubtitulosEnEspanol");
        private static readonly Credentials Keys = new Credentials(Path.Combine(Root, "credenciales"));

        [STAThread]
        private static void Main(string[] args) {
            // Chrome passes the caller's origin as the first argument when it starts a native
            // host, so a chrome-extension origin selects the stdio loop. Any other launch opens a
            // window.
            if (args.Length > 0 && Regex.IsMatch(args[0], "\\Achrome-extension://[a-p]{32}/?\\z")) {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Redirects and cookies are off. A request that exceeds the 12 second timeout
                // surfaces as OperationCanceledException, which Run reports as "timeout".
                // SUBTITULOS_API, when set, sends every request to a local stand-in for the
                // providers instead. Unset, requests go to the providers unchanged.
                string api = Environment.GetEnvironmentVariable("SUBTITULOS_API");
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
                using (var client = new HttpClient(string.IsNullOrEmpty(api) ? (HttpMessageHandler)handler : new ApiRedirect(api, handler)) { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = MessageLimit }) {
                    Run(Console.OpenStandardInput(), Console.OpenStandardOutput(), Keys, new ProviderClient(client));
                }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only "--configurar" followed by a known provider name opens the key window. Every
            // other argument list shows the installer.
            if (args.Length == 2 && args[0] == "--configurar" && ProviderClient.Names.ContainsKey(args[1])) Application.Run(new KeyForm(Keys, args[1]));
            else Application.Run(new InstallForm());
        }

        /// <summary>
        /// Serves requests one at a time until the input closes or a frame is invalid. Returning
        /// ends the process, and Chrome sees the host disconnect.
        /// </summary>
        internal static void Run(Stream input, Stream output, Credentials keys, ProviderClient client) {
            using (var reader = new BinaryReader(input, System.Text.Encoding.UTF8, true))
            using (var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, true)) while (true) {
                int size;
                // A clean end of input before a length prefix means the extension closed the port.
                try { size = reader.ReadInt32(); } catch (EndOfStreamException) { return; }
                // The 4-byte prefix is read little-endian. A zero, negative or oversized length
                // ends the loop instead of attempting an allocation.
                if (size <= 0 || size > MessageLimit) return;
                byte[] payload = reader.ReadBytes(size);
                // A short read means the stream ended mid-message.
                if (payload.Length != size) return;
                object response;
                try {
                    // Malformed JSON throws ArgumentException and falls through to the generic
                    // "connector" reply. Each failure is confined to its own request, so the loop
                    // keeps serving.
                    response = Handle(Json.DeserializeObject(System.Text.Encoding.UTF8.GetString(payload)), keys, client);
                } catch (HostError error) { response = new { ok = false, code = error.Code, error = error.Message }; }
                catch (CryptographicException) { response = new { ok = false, code = "credential", error = "Windows no ha podido leer esta clave. Vuelve a guardarla en el conector." }; }
                catch (HttpRequestException) { response = new { ok = false, code = "network", error = "No se ha podido contactar con el proveedor." }; }
                catch (OperationCanceledException) { response = new { ok = false, code = "timeout", error = "El proveedor ha agotado el tiempo de respuesta." }; }
                catch (Exception) { response = new { ok = false, code = "connector", error = "No se ha podido completar la solicitud del conector." }; }
                byte[] answer = System.Text.Encoding.UTF8.GetBytes(Json.Serialize(response));
                // The reply uses the same framing: a 4-byte length, then the UTF-8 JSON. Flush
                // pushes it to Chrome immediately.
                writer.Write(answer.Length); writer.Write(answer); writer.Flush();
            }
        }

        /// <summary>
        /// Every operation first requires a known provider. A missing "provider" becomes "" and is
        /// rejected.
        /// </summary>
        private static object Handle(object request, Credentials keys, ProviderClient client) {
            string provider = ProviderClient.TextAt(request, "provider");
            ProviderClient.CheckProvider(provider);
            switch (ProviderClient.TextAt(request, "op")) {
                // Reading decrypts the file, so an unreadable key reports a credential error
                // rather than configured=false.
                case "status": return new { ok = true, configured = keys.Read(provider) != null };
                case "setup":
                    // Starts a second copy of this executable in key-window mode and returns
                    // without waiting for the user.
                    Process.Start(Application.ExecutablePath, "--configurar " + provider);
                    return new { ok = true };
                case "migrate":
                    // Migration is accepted only for DeepL and only once, while no key is stored
                    // yet.
                    if (provider != "deepl" || keys.Read(provider) != null) throw new HostError("credential", "Ya hay una clave guardada. Puedes cambiarla en la ventana del conector.");
                    string migratedKey = ProviderClient.TextAt(request, "key");
                    // A key ending in ":fx" is saved with Location "free", which later selects the
                    // api-free endpoint. Save rejects an empty or malformed key.
                    keys.Save(provider, new Credential { Key = migratedKey, Location = migratedKey.EndsWith(":fx", StringComparison.Ordinal) ? "free" : "" });
                    return new { ok = true };
                case "translate":
                    // Non-string entries become null, and the batch check in
                    // ProviderClient.Translate rejects them.
                    string[] texts = ProviderClient.ArrayOf(ProviderClient.At(request, "texts")).Select(text => text as string).ToArray();
                    string from = ProviderClient.TextAt(request, "from");
                    string to = ProviderClient.TextAt(request, "to");
                    Credential credential = keys.Read(provider);
                    // Providers accepted by OpenRouterClient.Supports take the contextual path
                    // with per-line contexts and return a cost. All others use
                    // ProviderClient.Translate.
                    if (OpenRouterClient.Supports(provider)) {
                        OpenRouterTranslation result = client.OpenRouter.Translate(credential, texts, ProviderClient.At(request, "contexts"), from, to, provider);
                        return new { ok = true, translations = result.Translations, costUsd = result.CostUsd };
                    }
                    return new { ok = true, translations = client.Translate(provider, credential, texts, from, to) };
                case "speak":
                    if (provider != "azureSpeech") throw new HostError("provider", "Proveedor de voz desconocido.");
                    // A missing rate defaults to 1. A non-numeric value throws and becomes a
                    // "connector" error.
                    double rate = Convert.ToDouble(ProviderClient.At(request, "rate") ?? 1d, CultureInfo.InvariantCulture);
                    return new { ok = true, audio = client.Synthesize(keys.Read(provider), ProviderClient.TextAt(request, "text"), ProviderClient.TextAt(request, "role"), rate) };
                default: throw new HostError("input", "Operación desconocida.");
            }
        }

        /// <summary>
        /// Installs for the current user only: the executable is copied, a manifest is written, and
        /// the manifest is registered under HKCU.
        /// </summary>
        internal static void Install(string additionalId) {
            // Chrome extension IDs use the letters a to p, 32 of them. An empty ID means only the
            // store extension is allowed.
            if (!string.IsNullOrEmpty(additionalId) && !Regex.IsMatch(additionalId, "\\A[a-p]{32}\\z")) throw new HostError("installation", "El identificador debe tener 32 letras entre la a y la p.");
            Directory.CreateDirectory(Root);
            string executable = Path.Combine(Root, "Conector.exe");
            // Copying is skipped when already running from the target path, since copying a file
            // onto itself would fail. Otherwise any older copy is overwritten.
            if (!string.Equals(Application.ExecutablePath, executable, StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath, executable, true);
            // Distinct drops the extra ID if it equals StoreId, so no origin is listed twice.
            var ids = new[] { StoreId, additionalId }.Where(id => !string.IsNullOrEmpty(id)).Distinct();
            string manifest = Path.Combine(Root, HostName + ".json");
            File.WriteAllText(manifest, Json.Serialize(new { name = HostName, description = "Conector de Subtítulos en Español", path = executable, type = "stdio", allowed_origins = ids.Select(id => "chrome-extension://" + id + "/").ToArray() }), new System.Text.UTF8Encoding(false));
            // Chrome finds the manifest through the default value of this per-user registry key.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Google\Chrome\NativeMessagingHosts\" + HostName)) key.SetValue("", manifest);
        }
    }

    /// <summary>
    /// Sends each request to a base address followed by the original host, path and query, so
    /// https://api.deepl.com/v2/translate goes to http://127.0.0.1:8790/api.deepl.com/v2/translate.
    /// Headers and body are left as they are.
    /// </summary>
    internal sealed class ApiRedirect : DelegatingHandler {
        private readonly string address;
        internal ApiRedirect(string address, HttpMessageHandler inner) : base(inner) { this.address = address.TrimEnd('/') + "/"; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            request.RequestUri = new Uri(address + request.RequestUri.Host + request.RequestUri.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Location holds an Azure region, "free" for the DeepL free endpoint, or "".
    /// </summary>
    internal sealed class Credential { public string Key { get; set; } public string Location { get; set; } }

    /// <summary>
    /// Stores each provider's Credential as a separate file, so saving or removing one never
    /// touches another.
    /// </summary>
    internal sealed class Credentials {
        private readonly string directory;
        /// <summary>
        /// Fixed extra entropy, so Unprotect only succeeds with the same value used by Protect.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("ai.valtario.subtitulos/1");
        internal Credentials(string directory) { this.directory = directory; }
        /// <summary>
        /// CheckProvider runs first, so a file name is only ever built from a known provider name.
        /// </summary>
        private string FileFor(string provider) { ProviderClient.CheckProvider(provider); return Path.Combine(directory, provider + ".dpapi"); }
        /// <summary>
        /// Returns null when nothing is stored. Decryption is tied to the current Windows user, and
        /// a foreign or corrupted file throws CryptographicException.
        /// </summary>
        internal Credential Read(string provider) {
            string file = FileFor(provider);
            if (!File.Exists(file)) return null;
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser);
            // The decrypted bytes are cleared once parsed, whether or not parsing succeeds.
            try { return Program.Json.Deserialize<Credential>(System.Text.Encoding.UTF8.GetString(data)); }
            finally { Array.Clear(data, 0, data.Length); }
        }
        internal void Save(string provider, Credential entry) {
            // A key must be 8 to 512 visible ASCII characters, with no spaces or control
            // characters.
            if (string.IsNullOrEmpty(entry.Key) || !Regex.IsMatch(entry.Key, "\\A[!-~]{8,512}\\z")) throw new HostError("credential", "Pega una clave válida sin espacios.");
            // Because && binds tighter than ||, each provider gets its own region rule. Translator
            // allows an empty region (global), but Speech requires 2 to 32 lowercase letters or
            // digits.
            if (provider == "azure" && !Regex.IsMatch(entry.Location ?? "", "\\A[a-z0-9]{0,32}\\z") || provider == "azureSpeech" && !Regex.IsMatch(entry.Location ?? "", "\\A[a-z0-9]{2,32}\\z")) throw new HostError("credential", "Indica la región de Azure tal como aparece en el recurso.");
            // A random temp name next to the target file keeps concurrent saves from colliding.
            string file = FileFor(provider), temp = file + "." + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(directory);
            byte[] clear = System.Text.Encoding.UTF8.GetBytes(Program.Json.Serialize(entry));
            try {
                File.WriteAllBytes(temp, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser));
                // The encrypted data is written fully to the temp file first, then swapped in.
                // File.Replace needs an existing target, so a first save uses Move.
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            } finally { Array.Clear(clear, 0, clear.Length); if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Deleting the file is all it takes to make Read return null again.
        /// </summary>
        internal void Remove(string provider) { File.Delete(FileFor(provider)); }
    }

    /// <summary>
    /// Builds and sends provider-specific HTTP requests over the shared HttpClient, and turns
    /// responses into plain string arrays.
    /// </summary>
    internal sealed class ProviderClient {
        /// <summary>
        /// Keys are the provider IDs used in requests, file names and the "--configurar" argument.
        /// Values are display names for windows and errors.
        /// </summary>
        internal readonly static Dictionary<string, string> Names = new Dictionary<string, string> { { "azure", "Azure Translator" }, { "deepl", "DeepL" }, { "googleCloud", "Google Cloud Translation" }, { "openrouter", "OpenRouter · GPT-6 Luna" }, { "openai", "OpenAI · GPT-6 Luna" }, { "claude", "Anthropic · Claude Haiku 5.5" }, { "azureSpeech", "Azure Speech" } };
        private readonly HttpClient client;
        internal readonly OpenRouterClient OpenRouter;
        internal ProviderClient(HttpClient client) { this.client = client; OpenRouter = new OpenRouterClient(client); }
        internal static void CheckProvider(string provider) { if (!Names.ContainsKey(provider)) throw new HostError("provider", "Proveedor desconocido."); }

        /// <summary>
        /// Handles only the direct translation services. Speech and contextual providers are
        /// refused here so each request reaches exactly one path.
        /// </summary>
        internal string[] Translate(string provider, Credential credential, string[] texts, string from, string to) {
            CheckProvider(provider); if (provider == "azureSpeech") throw new HostError("input", "Azure Speech solo se usa para la voz."); if (OpenRouterClient.Supports(provider)) throw new HostError("input", "Este proveedor requiere la solicitud de traducción contextual.");
            if (credential == null) throw new HostError("credential", "Guarda primero la clave en el conector de Windows.");
            // Batch rules: 1 to 24 texts, each non-blank and at most 3800 characters, at most
            // 25000 in total, target "es" only, and a source of "auto" or a tag such as "en" or
            // "pt-BR".
            if (texts.Length == 0 || texts.Length > 24 || texts.Any(text => string.IsNullOrWhiteSpace(text) || text.Length > 3800) || texts.Sum(text => text.Length) > 25000 || to != "es" || !Regex.IsMatch(from, "\\A(?:auto|[a-z]{2,3}(?:-[a-zA-Z0-9]{2,8})?)\\z")) throw new HostError("input", "El lote de subtítulos no es válido.");
            // With "auto", no source language is sent, and each service detects it.
            bool knownFrom = from != "auto"; object request; string endpoint; var headers = new Dictionary<string, string>();
            if (provider == "azure") {
                endpoint = "https://api.cognitive.microsofttranslator.com/translate?api-version=3.0&to=es";
                // The Translator service expects the script-qualified code, so "zh" is sent as
                // "zh-Hans".
                if (knownFrom) endpoint += "&from=" + Uri.EscapeDataString(from == "zh" ? "zh-Hans" : from);
                request = texts.Select(text => new { Text = text }).ToArray(); headers.Add("Ocp-Apim-Subscription-Key", credential.Key);
                // A region header is sent only for regional resources. An empty region or "global"
                // omits it.
                if (!string.IsNullOrEmpty(credential.Location) && credential.Location != "global") headers.Add("Ocp-Apim-Subscription-Region", credential.Location);
            } else if (provider == "deepl") {
                // Location "free", from the form's second option or from migration, selects the
                // free-tier host.
                endpoint = credential.Location == "free" ? "https://api-free.deepl.com/v2/translate" : "https://api.deepl.com/v2/translate";
                var fields = new Dictionary<string, object>();
                fields["text"] = texts;
                fields["target_lang"] = "ES";
                // DeepL takes only the primary language in upper case: "pt-BR" becomes "PT".
                if (knownFrom) fields["source_lang"] = from.Split('-')[0].ToUpperInvariant();
                request = fields; headers.Add("Authorization", "DeepL-Auth-Key " + credential.Key);
            } else {
                endpoint = "https://translation.googleapis.com/language/translate/v2";
                var fields = new Dictionary<string, object>();
                fields["q"] = texts;
                fields["target"] = "es";
                fields["format"] = "text";
                if (knownFrom) fields["source"] = from;
                request = fields; headers.Add("x-goog-api-key", credential.Key);
            }
            using (var message = new HttpRequestMessage(HttpMethod.Post, endpoint)) {
                message.Content = new StringContent(Program.Json.Serialize(request), System.Text.Encoding.UTF8, "application/json");
                foreach (KeyValuePair<string, string> header in headers) message.Headers.Add(header.Key, header.Value);
                using (HttpResponseMessage response = client.SendAsync(message).GetAwaiter().GetResult()) {
                    // A non-success status becomes a coded HostError before the body is read.
                    if (!response.IsSuccessStatusCode) throw ResponseError(provider, (int)response.StatusCode);
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    string[] result; try { result = ReadTranslations(provider, Program.Json.DeserializeObject(body)); }
                    catch (ArgumentException) { throw new HostError("response", "El traductor ha devuelto un formato desconocido."); }
                    // The count must match the input, because the extension pairs translations
                    // with subtitles by index.
                    if (result.Length != texts.Length) throw new HostError("response", "El traductor ha devuelto un lote incompleto."); return result;
                }
            }
        }

        /// <summary>
        /// Returns base64 MP3 audio so it fits in a JSON reply.
        /// </summary>
        internal string Synthesize(Credential credential, string text, string role, double rate) {
            // Uses the same region pattern Save enforces, so the endpoint host built below
            // contains only lowercase letters and digits.
            if (credential == null || !Regex.IsMatch(credential.Location ?? "", "\\A[a-z0-9]{2,32}\\z")) throw new HostError("credential", "Guarda la clave y la región de tu recurso de Azure Speech.");
            if (string.IsNullOrWhiteSpace(text) || text.Length > 1000) throw new HostError("input", "Esa frase no se puede leer con Azure Speech.");
            // "hombre" and "otra" get the male voice, and everything else gets the female voice.
            // "nino" also raises the pitch by 15%.
            string voice = role == "hombre" || role == "otra" ? "es-ES-AlvaroNeural" : "es-ES-ElviraNeural", pitch = role == "nino" ? "+15%" : "0%";
            // Rate is clamped to 0.5–2.5 and expressed as a signed percent change. For example,
            // 1.2 gives "+20%", 3 gives "+150%", 0.3 gives "-50%" and 1 gives "0%".
            string clampedRate = ((Math.Max(0.5, Math.Min(2.5, rate)) - 1) * 100).ToString("+0;-0;0", CultureInfo.InvariantCulture) + "%";
            // Only the subtitle text comes from the request, and SecurityElement.Escape escapes
            // its XML special characters before it enters the SSML.
            string ssml = "<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='es-ES'><voice name='" + voice + "'><prosody rate='" + clampedRate + "' pitch='" + pitch + "'>" + SecurityElement.Escape(text) + "</prosody></voice></speak>";
            using (var request = new HttpRequestMessage(HttpMethod.Post, "https://" + credential.Location + ".tts.speech.microsoft.com/cognitiveservices/v1")) {
                request.Content = new StringContent(ssml, System.Text.Encoding.UTF8, "application/ssml+xml");
                request.Headers.Add("Ocp-Apim-Subscription-Key", credential.Key);
                request.Headers.Add("X-Microsoft-OutputFormat", "audio-24khz-48kbitrate-mono-mp3");
                request.Headers.UserAgent.ParseAdd("SubtitulosEnEspanol");
                using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult()) {
                    if (!response.IsSuccessStatusCode) throw ResponseError("azureSpeech", (int)response.StatusCode);
                    byte[] audio = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    // Empty audio or audio over 360000 bytes is refused before base64 encoding.
                    if (audio.Length == 0 || audio.Length > 360000) throw new HostError("response", "El tamaño del audio no es válido.");
                    return Convert.ToBase64String(audio);
                }
            }
        }

        /// <summary>
        /// Each service nests results differently. Missing parts become "" or an empty array, so a
        /// malformed body fails the count check instead of throwing.
        /// </summary>
        private static string[] ReadTranslations(string provider, object result) {
            if (provider == "azure") return ArrayOf(result).Select(item => TextAt(ArrayOf(At(item, "translations")).FirstOrDefault(), "text")).ToArray();
            if (provider == "deepl") return ArrayOf(At(result, "translations")).Select(item => TextAt(item, "text")).ToArray();
            // Google's translatedText may contain HTML entities, so they are decoded back to plain
            // text.
            return ArrayOf(At(At(result, "data"), "translations")).Select(item => WebUtility.HtmlDecode(TextAt(item, "translatedText"))).ToArray();
        }

        /// <summary>
        /// 456 is DeepL's own quota status. Any status not listed is reported as a "provider" error
        /// with its number.
        /// </summary>
        private static HostError ResponseError(string provider, int status) {
            string name = Names[provider];
            switch (status) {
                case 401: case 403: return new HostError("authorization", name + " ha rechazado el acceso. Revisa la clave, la API habilitada y la región si procede.");
                case 429: return new HostError("rate", name + " ha limitado las peticiones. Revisa la cuota en tu cuenta.");
                case 456: return new HostError("quota", "DeepL indica que has agotado la cuota de tu plan.");
                default: return new HostError("provider", name + " ha respondido con el error " + status + ".");
            }
        }
        /// <summary>
        /// DeserializeObject yields Dictionary&lt;string, object&gt; for JSON objects, so At
        /// returns null for a non-object or a missing key.
        /// </summary>
        internal static object At(object obj, string key) { return obj is Dictionary<string, object> d && d.TryGetValue(key, out object value) ? value : null; }
        /// <summary>
        /// A missing or non-string value reads as "", which later validation rejects.
        /// </summary>
        internal static string TextAt(object obj, string key) { return At(obj, key) as string ?? ""; }
        /// <summary>
        /// JSON arrays deserialize as object[]. Anything else is treated as empty.
        /// </summary>
        internal static object[] ArrayOf(object obj) { return obj as object[] ?? new object[0]; }
    }

    /// <summary>
    /// Installer window, shown when the executable is started without a valid extension origin or
    /// configuration argument.
    /// </summary>
    internal sealed class InstallForm : Form {
        internal InstallForm() {
            Text = "Conector de Subtítulos en Español"; StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi; Font = new System.Drawing.Font("Segoe UI", 10); ClientSize = new System.Drawing.Size(500, 198);
            var purpose = new Label { Text = "Instala el conector para usar tu propia clave. Si has cargado la extensión descomprimida, pega su identificador de Chrome. Para la extensión de la tienda, deja el campo vacío.", Dock = DockStyle.Top, Height = 96, Padding = new Padding(12) };
            var id = new TextBox { Dock = DockStyle.Top, MaxLength = 32, AccessibleName = "Identificador de la extensión" };
            var button = new Button { Dock = DockStyle.Bottom, Text = "Instalar para mi usuario", Height = 42 };
            // HostError carries a message meant for the user. Other failures, such as a locked
            // Conector.exe that a running copy holds open, get a generic hint.
            button.Click += delegate {
                try { Program.Install(id.Text.Trim()); MessageBox.Show(this, "Conector instalado. Vuelve a Chrome y pulsa «Configurar clave».", Text); Close(); }
                catch (HostError error) { MessageBox.Show(this, error.Message, Text); }
                catch (Exception) { MessageBox.Show(this, "Windows no ha podido instalar el conector. Cierra la ventana de configuración del conector y vuelve a intentarlo.", Text); }
            };
            // Dock Top controls added later are docked first, so the label sits above the text
            // box.
            Controls.Add(id); Controls.Add(purpose); Controls.Add(button); AcceptButton = button;
        }
    }

    /// <summary>
    /// Key window for one provider. It shows a region box only for the Azure services and a server
    /// choice only for DeepL.
    /// </summary>
    internal sealed class KeyForm : Form {
        internal KeyForm(Credentials credentials, string provider) {
            Text = ProviderClient.Names[provider] + " · Subtítulos en Español"; StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi; Font = new System.Drawing.Font("Segoe UI", 10); ClientSize = new System.Drawing.Size(500, 210); Padding = new Padding(12);
            var location = new TextBox { Dock = DockStyle.Top, MaxLength = 32, AccessibleName = "Región del recurso de Azure" };
            var tier = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Servidor de DeepL" };
            tier.Items.Add("Servidor estándar · api.deepl.com");
            tier.Items.Add("Servidor Free anterior · api-free.deepl.com");
            tier.SelectedIndex = 0;
            var secret = new TextBox { Dock = DockStyle.Top, AccessibleName = "Clave API", MaxLength = 512, UseSystemPasswordChar = true };
            var note = new Label { Dock = DockStyle.Top, Height = 56, Text = provider == "azureSpeech" ? "Introduce la clave y la región de tu recurso de Azure Speech." : provider == "azure" ? "Introduce la clave y la región que figuran en tu recurso. Si la ubicación del recurso es Global, deja la región vacía." : provider == "deepl" ? "Introduce tu clave y el servidor indicado por DeepL. El servidor Free anterior corresponde a las claves terminadas en :fx." : provider == "openrouter" ? "Pega tu clave de OpenRouter. Puedes limitar su gasto al crearla en tu cuenta de OpenRouter." : provider == "openai" ? "Usa una clave de la API de OpenAI. Su consumo se factura por separado de tu suscripción de ChatGPT." : provider == "claude" ? "Usa una clave de la API de Anthropic. Consulta el gasto y los límites en Claude Console." : "Introduce una clave de tu proyecto de Google Cloud restringida a la API de Cloud Translation." };
            var save = new Button { Text = "Guardar clave", AutoSize = true };
            var remove = new Button { Text = "Eliminar clave guardada", AutoSize = true };
            save.Click += delegate {
                // The Azure region is trimmed and lowercased to match Save's pattern. For DeepL,
                // the second option stores "free", and other providers store "". Validation
                // failures keep the window open.
                try { credentials.Save(provider, new Credential { Key = secret.Text.Trim(), Location = provider == "azure" || provider == "azureSpeech" ? location.Text.Trim().ToLowerInvariant() : provider == "deepl" && tier.SelectedIndex == 1 ? "free" : "" }); Close(); }
                catch (HostError error) { MessageBox.Show(this, error.Message, Text); }
                catch (Exception) { MessageBox.Show(this, "No se ha podido guardar la clave en Windows.", Text); }
            };
            remove.Click += delegate {
                // Asks for confirmation first, because removal cannot be undone here.
                if (MessageBox.Show(this, "¿Eliminar la clave guardada para este proveedor?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                try { credentials.Remove(provider); Close(); } catch (Exception) { MessageBox.Show(this, "No se ha podido eliminar la clave guardada.", Text); } };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45 };
            actions.Controls.AddRange(new Control[] { save, remove });
            if (provider == "deepl") Controls.Add(tier);
            if (provider == "azure" || provider == "azureSpeech") { Controls.Add(location); Controls.Add(new Label { Text = "Región de Azure", Dock = DockStyle.Top, Height = 23 }); }
            // Reverse docking order puts the note at the top, then the key label and box, with the
            // region or server fields below and the buttons at the bottom.
            Controls.Add(secret); Controls.Add(new Label { Text = "Clave API", Dock = DockStyle.Top, Height = 23 }); Controls.Add(note); Controls.Add(actions); AcceptButton = save;
        }
    }
    /// <summary>
    /// Result of the contextual path: the translations plus an optional USD cost, both passed back
    /// to the extension unchanged.
    /// </summary>
    internal sealed class OpenRouterTranslation {
        internal readonly string[] Translations;
        internal readonly decimal? CostUsd;
        internal OpenRouterTranslation(string[] translations, decimal? costUsd) { Translations = translations; CostUsd = costUsd; }
    }
}
