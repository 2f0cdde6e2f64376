#!/usr/bin/env python3
"""Stand-in for the Say2Do platform: the sign-in service (/api/auth/...) and the model service
(/v1/chat/completions, OpenAI-compatible, streamed as server-sent events).

Usage: python3 stubs/platform_server.py PORT
Accounts come from stubs/accounts.json; changed passwords are kept in memory only. The model
config handed out at sign-in points at this server with a key made at start, which the model
service then requires. The "model" writes a pinMode/blink sketch for every pin value found in the
"pins" objects of the user message, with the requirement as a comment.
"""
import json
import os
import re
import secrets
import sys
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 5300
API_KEY = "sk-local-" + secrets.token_hex(12)
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json"), encoding="utf-8") as f:
    ACCOUNTS = {item["account"]: item for item in json.load(f)}


def build_code(user_message):
    pins = []
    for block in re.findall(r'"pins"\s*:\s*\{(.*?)\}', user_message, re.S):
        for value in re.findall(r'"[^"]*"\s*:\s*"([^"]+)"', block):
            pin = value[1:] if re.fullmatch(r"[Dd]\d+", value) else value
            if pin not in pins:
                pins.append(pin)
    # Requirement lines, and when refining also those kept as comments in the current code.
    lines = []
    for match in re.findall(r"^(?://\s*)?((?:需求|修改要求)：.*)$", user_message, re.M):
        if "// " + match not in lines:
            lines.append("// " + match)
    lines.append("void setup() {")
    lines += [f"  pinMode({pin}, OUTPUT);" for pin in pins]
    lines += ["}", "", "void loop() {"]
    lines += [f"  digitalWrite({pin}, HIGH);" for pin in pins]
    lines.append("  delay(500);")
    lines += [f"  digitalWrite({pin}, LOW);" for pin in pins]
    lines += ["  delay(500);", "}", ""]
    return "\n".join(lines), pins


class Handler(BaseHTTPRequestHandler):
    def end_headers(self):
        # Mono's HttpClient otherwise keeps an HTTP/1.0 connection for reuse after this server has closed it.
        self.send_header("Connection", "close")
        super().end_headers()

    def send_json(self, status, payload):
        body = json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return {}

    def do_POST(self):
        body = self.read_json()
        if self.path == "/api/auth/login":
            account = ACCOUNTS.get(body.get("loginId", ""))
            if not account or account["password"] != body.get("password"):
                return self.send_json(401, {"message": "账号或密码错误。"})
            user = {key: account[key] for key in ("id", "name", "account", "status", "mustChangePassword")}
            return self.send_json(200, {"user": user, "modelConfig": {
                "apiKey": API_KEY,
                "baseUrl": f"http://127.0.0.1:{PORT}/v1",
                "selectedModel": "qwen3.6-plus",
                "providerLabel": "Say2Do 平台（本地替身）",
                "updatedAt": datetime.now(timezone.utc).isoformat(),
            }})
        if self.path == "/api/auth/change-password":
            account = ACCOUNTS.get(body.get("account", ""))
            if not account or account["password"] != body.get("currentPassword"):
                return self.send_json(400, {"message": "当前密码不正确。"})
            if len(body.get("newPassword") or "") < 6:
                return self.send_json(400, {"message": "新密码至少 6 位。"})
            account["password"] = body["newPassword"]
            account["mustChangePassword"] = False
            return self.send_json(200, {"ok": True})
        if self.path == "/v1/chat/completions":
            if self.headers.get("Authorization") != "Bearer " + API_KEY:
                return self.send_json(401, {"error": {"message": "Incorrect API key provided.", "type": "invalid_request_error"}})
            user_message = next((m.get("content", "") for m in body.get("messages", []) if m.get("role") == "user"), "")
            code, pins = build_code(user_message)
            answer = json.dumps({
                "code": code,
                "userMessage": f"已生成让 {len(pins)} 个引脚闪烁的程序。",
                "warnings": [] if pins else ["没有找到已配置的引脚。"],
                "missingHardware": [],
            }, ensure_ascii=False)
            self.send_response(200)
            self.send_header("Content-Type", "text/event-stream; charset=utf-8")
            self.end_headers()
            # Streamed in small pieces with pauses, as a model writes, so a job can be cancelled midway.
            for start in range(0, len(answer), 24):
                chunk = {"choices": [{"delta": {"content": answer[start:start + 24]}}]}
                self.wfile.write(f"data: {json.dumps(chunk, ensure_ascii=False)}\n\n".encode("utf-8"))
                self.wfile.flush()
                time.sleep(0.05)
            self.wfile.write(b"data: [DONE]\n\n")
            return
        self.send_json(404, {"message": "not found"})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print(f"platform stand-in on http://127.0.0.1:{PORT}", flush=True)
    server.serve_forever()
