# Stand-in for the card store service, which can't be reached from here. Serves on
# 127.0.0.1:8123: a POST with the field msg stores the text and answers with a link to it
# (?id=N on the same URL); a GET of that link returns the text. Texts are kept in memory.
# The program reaches it at the https URL in src/API.cs when started with http_proxy pointing
# here: a CONNECT is answered with TLS under the key and certificate in cardstore.pem.
import ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

texts = []

class CardStore(BaseHTTPRequestHandler):
    def url(self):
        return self.path if self.path.startswith("http") else "https://" + self.headers["Host"] + self.path

    def answer(self, status, text):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers["Content-Length"])).decode("utf-8"))
        texts.append(form["msg"][0])
        self.answer(200, urlsplit(self.url())._replace(query="id=" + str(len(texts))).geturl())

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.request = tls.wrap_socket(self.connection, server_side=True)
        self.setup()
        self.handle()

    def do_GET(self):
        id = parse_qs(urlsplit(self.url()).query).get("id", ["0"])[0]
        if id.isdigit() and 0 < int(id) <= len(texts):
            self.answer(200, texts[int(id) - 1])
        else:
            self.answer(404, "")

tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain("cardstore.pem")
ThreadingHTTPServer(("127.0.0.1", 8123), CardStore).serve_forever()
