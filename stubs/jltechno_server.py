#!/usr/bin/env python3
"""Stand-in for the J&L Techno alignment data pages (www.jltechno.com), for
machines that cannot reach that site. It serves
    GET /en/alignment_specs.php?ModelID=N
as an HTML page in the form JltechnoImporter (src/JltechnoImporter.cs) reads:
a "Brand" block (make, model, "(years)") ended by class "pageIn", and a table
containing "MIN spec" with one <tr> per row: name, min, ideal, max.
The models come from jltechno_models.json next to this file. Values are invented.

Start:  python3 stubs/jltechno_server.py [--host 127.0.0.1] [--port 80]
        (default 127.0.0.1:80; binding port 80 needs root)
For a run, www.jltechno.com must point at this machine, e.g. this line in
/etc/hosts:
        127.0.0.1 www.jltechno.com
Python 3 standard library only.
"""
import argparse
import html
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

DATA_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "jltechno_models.json")
PAGE_PATH = "/en/alignment_specs.php"
MODELS = {}

PAGE_HEAD = ('<!DOCTYPE html>\n<html lang="en">\n<head><meta charset="utf-8">'
             "<title>{title}</title></head>\n<body>\n")
PAGE_TAIL = "</body>\n</html>\n"


def esc(text):
    return html.escape(str(text), quote=True)


def model_page(m):
    parts = [PAGE_HEAD.format(title=esc("Alignment specs - %s %s" % (m["make"], m["model"]))),
             '<div class="brandBox">\n<h3>Brand</h3>\n',
             "<p>%s</p>\n<p>%s</p>\n<p>(%s)</p>\n" % (esc(m["make"]), esc(m["model"]), esc(m["years"])),
             '</div>\n<div class="pageIn">\n',
             '<table class="specs">\n',
             "<tr><th>Parameter</th><th>MIN spec</th><th>Ideal</th><th>MAX spec</th></tr>\n"]
    for name, lo, ideal, hi in m["rows"]:
        parts.append("<tr><td>%s</td><td>%s</td><td>%s</td><td>%s</td></tr>\n"
                     % (esc(name), esc(lo), esc(ideal), esc(hi)))
    parts += ["</table>\n</div>\n", PAGE_TAIL]
    return "".join(parts)


def not_found_page(model_id):
    return (PAGE_HEAD.format(title="Alignment specs")
            + '<div class="pageIn">\n<p>Sorry, model not found (ModelID=%s).</p>\n</div>\n'
            % esc(model_id) + PAGE_TAIL)


class Handler(BaseHTTPRequestHandler):
    server_version = "jltechno-stub/1.0"

    def send_body(self, status, body, ctype="text/html; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.lower() != PAGE_PATH:
            self.send_body(404, "Not found\n", "text/plain; charset=utf-8")
            return
        model_id = ""
        for key, value in parse_qsl(url.query, keep_blank_values=True):
            if key.lower() == "modelid":
                model_id = value.strip()  # the last one wins
        m = MODELS.get(model_id)
        self.send_body(200, model_page(m) if m else not_found_page(model_id))

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))


def main():
    ap = argparse.ArgumentParser(description="Stand-in for www.jltechno.com alignment_specs.php pages.")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=80)
    args = ap.parse_args()
    with open(DATA_FILE, encoding="utf-8") as f:
        MODELS.update(json.load(f))
    httpd = ThreadingHTTPServer((args.host, args.port), Handler)
    sys.stderr.write("jltechno stub: %d models, serving http://%s:%d%s?ModelID=...\n"
                     % (len(MODELS), args.host, args.port, PAGE_PATH))
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()


if __name__ == "__main__":
    main()
