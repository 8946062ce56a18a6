#!/usr/bin/env python3
"""Stand-in for the Quadatec chat-completion gateway (Python 3 standard library only).

POST /v1/chat/completions with "Authorization: Bearer <key>": a key listed in the keys file (one per
line, read on every request) gets 200 with one assistant message; any other key gets 401.
Usage: gateway.py <keys file> <port>   (binds 127.0.0.1)
"""
import http.server
import json
import sys


class Gateway(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if self.path != '/v1/chat/completions':
            return self.answer(404, {'error': {'message': 'not found'}})
        with open(sys.argv[1], encoding='utf-8') as keys:
            listed = {line.strip() for line in keys if line.strip()}
        auth = self.headers.get('Authorization') or ''
        if not auth.startswith('Bearer ') or auth[len('Bearer '):] not in listed:
            return self.answer(401, {'error': {'message': 'invalid api key'}})
        self.answer(200, {'choices': [{'index': 0, 'message': {'role': 'assistant', 'content': 'READY'}}]})

    def answer(self, status, payload):
        body = json.dumps(payload).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Gateway).serve_forever()
