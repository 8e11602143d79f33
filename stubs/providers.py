#!/usr/bin/env python3
"""Stand-in for the providers' HTTP APIs (Azure Translator, DeepL, Google Cloud Translation,
OpenRouter, OpenAI, Anthropic and Azure Speech), which can't be reached from these machines.

The connector reaches it when SUBTITULOS_API holds its address: a request for
https://api.deepl.com/v2/translate arrives here as /api.deepl.com/v2/translate. Only the key given
with --key is accepted, read from each service's own header. The translating is a stand-in too:
a dozen English words are swapped for Spanish ones and every other word is kept. The speech
answer is a stand-in for the synthesiser: silent MP3 frames, as many as the text and rate take,
behind an ID3 tag that records the voice, rate, pitch and text it got.

    python3 stubs/providers.py [port] --key <key>     (port 8790 by default)
"""
import argparse, html, json, re
import xml.etree.ElementTree as ElementTree
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

WORDS = {"hello": "hola", "goodbye": "adiós", "yes": "sí", "thanks": "gracias", "friend": "amigo", "house": "casa",
         "water": "agua", "night": "noche", "day": "día", "good": "bueno", "dog": "perro", "cat": "gato"}
SILENT_FRAME = b"\xff\xf3\x64\xc0" + bytes(140)  # MPEG-2 layer III, 48 kbit/s, 24 kHz, mono: 24 ms


def translate(text):
    def word(match):
        spanish = WORDS.get(match.group(0).lower())
        if spanish is None: return match.group(0)
        return spanish.capitalize() if match.group(0)[0].isupper() else spanish
    return re.sub(r"[A-Za-z]+", word, text)


def contextual(body):
    """Reads the user message's fragments and subtitles and returns the translations payload."""
    user = next(message for message in body["messages"] if message["role"] == "user")
    request = json.loads(user["content"])
    items = [{"id": row["id"], "text": translate(request["fragments"][row["fragment"]])} for row in request["subtitles"]]
    return json.dumps({"translations": items}, ensure_ascii=False)


def synthesize(ssml):
    ns = "{http://www.w3.org/2001/10/synthesis}"
    voice = ElementTree.fromstring(ssml).find(ns + "voice")
    prosody = voice.find(ns + "prosody")
    rate, pitch, text = prosody.get("rate"), prosody.get("pitch"), prosody.text or ""
    speed = 1 + int(rate.rstrip("%")) / 100
    def syncsafe(n): return bytes([(n >> 21) & 127, (n >> 14) & 127, (n >> 7) & 127, n & 127])
    def frame(name, data): return name.encode() + syncsafe(len(data)) + b"\0\0" + data
    tag = frame("TIT2", b"\x03" + text.encode()) + frame("TXXX", b"\x03voz\0" + ("%s %s %s" % (voice.get("name"), rate, pitch)).encode())
    frames = max(1, round(len(text) * 0.06 / speed / 0.024))
    return b"ID3\x04\x00\x00" + syncsafe(len(tag)) + tag + SILENT_FRAME * frames


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, data=b"", kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        host, _, rest = self.path.lstrip("/").partition("/")
        path = "/" + rest.partition("?")[0]
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        bearer = self.headers.get("Authorization", "")
        routes = {
            ("openrouter.ai", "/api/v1/chat/completions"): bearer == "Bearer " + KEY,
            ("api.openai.com", "/v1/chat/completions"): bearer == "Bearer " + KEY,
            ("api.anthropic.com", "/v1/messages"): self.headers.get("x-api-key") == KEY and "anthropic-version" in self.headers,
            ("api.cognitive.microsofttranslator.com", "/translate"): self.headers.get("Ocp-Apim-Subscription-Key") == KEY,
            ("api.deepl.com", "/v2/translate"): bearer == "DeepL-Auth-Key " + KEY,
            ("api-free.deepl.com", "/v2/translate"): bearer == "DeepL-Auth-Key " + KEY,
            ("translation.googleapis.com", "/language/translate/v2"): self.headers.get("x-goog-api-key") == KEY,
        }
        speech = re.fullmatch(r"[a-z0-9]+\.tts\.speech\.microsoft\.com", host) and path == "/cognitiveservices/v1"
        if speech: routes[(host, path)] = self.headers.get("Ocp-Apim-Subscription-Key") == KEY
        if (host, path) not in routes: return self.answer(404)
        if not routes[(host, path)]: return self.answer(401)
        # As DeepL does, a free key (":fx") works only on api-free and any other key only on api.
        if host.endswith("deepl.com") and KEY.endswith(":fx") != host.startswith("api-free."): return self.answer(403)
        if speech: return self.answer(200, synthesize(body.decode("utf-8")), "audio/mpeg")
        request = json.loads(body)
        if host == "api.cognitive.microsofttranslator.com":
            reply = [{"translations": [{"text": translate(item["Text"]), "to": "es"}]} for item in request]
        elif host.endswith("deepl.com"):
            reply = {"translations": [{"text": translate(text)} for text in request["text"]]}
        elif host == "translation.googleapis.com":
            reply = {"data": {"translations": [{"translatedText": html.escape(translate(text))} for text in request["q"]]}}
        elif host == "api.anthropic.com":
            reply = {"type": "message", "role": "assistant", "content": [{"type": "text", "text": contextual(request)}], "stop_reason": "end_turn"}
        else:
            content = contextual(request)
            reply = {"choices": [{"index": 0, "finish_reason": "stop", "message": {"role": "assistant", "content": content}}]}
            if host == "openrouter.ai":
                # Roughly four bytes a token, at the request's own price ceiling per million tokens.
                price = request["provider"]["max_price"]
                cost = (len(body) * price["prompt"] + len(content.encode()) * price["completion"]) / 4 / 1e6
                reply["usage"] = {"cost": round(cost, 8)}
        self.answer(200, json.dumps(reply, ensure_ascii=False).encode("utf-8"))


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Stand-in for the providers' HTTP APIs.")
    parser.add_argument("port", nargs="?", type=int, default=8790)
    parser.add_argument("--key", required=True)
    arguments = parser.parse_args()
    KEY = arguments.key
    ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler).serve_forever()
