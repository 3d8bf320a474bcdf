#!/usr/bin/env python3
"""Stand-in for NetBox's REST API, for the agent's sync: an in-memory store served on 127.0.0.1.

    python3 stubs/netbox.py PORT TOKEN

serves http://127.0.0.1:PORT/api/<app>/<model>/ (and plugins/<plugin>/<model>/). GET lists
{"count", "results"} filtered by each query key (x_id=N matches field x, any other key the field's
value as text), POST stores the body under the collection's next id, PATCH <id>/ merges the body
and GET <id>/ answers one object. Every request needs the header "Authorization: Token TOKEN".
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

STORE = {}  # collection path -> {id: object}


def text(value):
    """A field's value as a query compares it: an object by its id, a string as it is, else JSON."""
    if isinstance(value, dict):
        value = value.get("id")
    return value if isinstance(value, str) else json.dumps(value)


def matches(item, key, value):
    field = key[:-3] if key.endswith("_id") and key[:-3] in item else key
    return field in item and text(item[field]) == value


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        """Checks the token; returns the collection, the object's id or None, and the query."""
        if self.headers.get("Authorization") != "Token " + TOKEN:
            self.answer(403, {"detail": "Invalid token."})
            return None
        url = urlsplit(self.path)
        parts = url.path.strip("/").split("/")
        if parts[0] != "api" or len(parts) < 3:
            self.answer(404, {"detail": "Not found."})
            return None
        key = int(parts.pop()) if parts[-1].isdigit() else None
        return STORE.setdefault("/".join(parts[1:]), {}), key, dict(parse_qsl(url.query, keep_blank_values=True))

    def body(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")

    def do_GET(self):
        route = self.route()
        if route is None:
            return
        items, key, query = route
        if key is not None and key not in items:
            self.answer(404, {"detail": "Not found."})
        elif key is not None:
            self.answer(200, items[key])
        else:
            results = [item for item in items.values() if all(matches(item, k, v) for k, v in query.items())]
            self.answer(200, {"count": len(results), "results": results})

    def do_POST(self):
        route = self.route()
        if route is None:
            return
        items, _, _ = route
        item = {**self.body(), "id": len(items) + 1}
        items[item["id"]] = item
        self.answer(201, item)

    def do_PATCH(self):
        route = self.route()
        if route is None:
            return
        items, key, _ = route
        if key not in items:
            self.answer(404, {"detail": "Not found."})
            return
        items[key].update(self.body())
        self.answer(200, items[key])

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    PORT, TOKEN = int(sys.argv[1]), sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
