#!/usr/bin/env python3
"""Stand-in for the Melletra server (www.lanlania.com.ar), for runs on this machine only.

It does the work of each endpoint the project calls, on 127.0.0.1:
  POST /api/send, /api/sendcfg, /api/sendlanvotorcfg, /api/sendnoisecfg, /api/sendrfid
        data=<enc>&signature=<sig>: the frames of a FramesQueue (enc = base64 of gzip of a JSON array of hex
        frames, sig = base64 HMAC-SHA256 of enc keyed with the api key). They are stored and answered
        {"ack": "OK"}, plus the config-command batch queued for that endpoint (signature_data, data).
  POST /api/query          the receiver's msg_log (stored); answers the queued actions (signature, data)
  POST /api/sendgenericmsg answers the queued generic messages (signature_data, data)
  POST /api/update_nucleation_data, /api/report   stored
  POST /api/update         versions, files and MD5s of the newest packages in <folder>/downloads, config, script
                           (file names end in _<version>, e.g. software_12.zip, config_3.ini, script_2.zip;
                           a <file>.md5 beside one is the checksum published for it)
  GET  /soft/downloads/<file>, /soft/config/<file>, /soft/script/<file>
  GET  /api/validatekey, /api/request?cmd=get_macs|get_signal_null_macs|get_macs_and_codes (from the frames received)
What is queued for the receiver is posted to it as JSON:
  POST /stub/actions        a JSON array of actions (action_type, hw_code, hw_serial, ...), handed once by /api/query
  POST /stub/genericmsg     a JSON array of {"hgm_serial": ..., "hgm_msg": hex}
  POST /stub/<endpoint>     {"config": {...}, "frames": [...]} for sendcfg, sendlanvotorcfg, sendnoisecfg, sendrfid
  GET  /stub/state          everything received, as JSON (also kept in <folder>/received.json)

    python3 stubs/melletra_server.py [--port 8780] [--api-key KEY] [--folder DIR]
"""
import argparse, base64, gzip, hashlib, hmac, json, os, re, threading, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse, parse_qs, unquote_plus

FRAME_ENDPOINTS = ('send', 'sendcfg', 'sendlanvotorcfg', 'sendnoisecfg', 'sendrfid')
PACKAGES = (('software', 'downloads'), ('config', 'config'), ('script', 'script'))


def enc(value):
    return base64.b64encode(gzip.compress(json.dumps(value).encode())).decode()


def dec(text):
    return json.loads(gzip.decompress(base64.b64decode(text)).decode())


class Server:
    def __init__(self, api_key, folder, null_minutes):
        self.api_key, self.folder, self.null_minutes = api_key, folder, null_minutes
        self.lock = threading.Lock()
        self.queued = {}  # what waits for the receiver, by kind
        path = os.path.join(folder, 'received.json')
        self.received = json.load(open(path)) if os.path.exists(path) else {}

    def sign(self, data):
        return base64.b64encode(hmac.new(self.api_key.encode(), data.encode(), hashlib.sha256).digest()).decode()

    def store(self, kind, item):
        with self.lock:
            self.received.setdefault(kind, []).append(dict(item, time=time.time()))
            with open(os.path.join(self.folder, 'received.json'), 'w') as f:
                json.dump(self.received, f, indent=1)

    def take(self, kind, empty):
        with self.lock:
            return self.queued.pop(kind, empty)

    def queue(self, kind, value):
        with self.lock:
            if isinstance(value, list):
                self.queued[kind] = self.queued.get(kind, []) + value
            else:
                self.queued[kind] = value

    def packages(self):
        info = {}
        for name, sub in PACKAGES:
            best = None
            for file in os.listdir(os.path.join(self.folder, sub)) if os.path.isdir(os.path.join(self.folder, sub)) else []:
                m = re.search(r'_(\d+)\.[^.]+$', file)
                if m and (best is None or int(m.group(1)) > int(best[0])):
                    best = (m.group(1), file)
            if best:
                path = os.path.join(self.folder, sub, best[1])
                # the checksum published with the file (<file>.md5), else the file's own
                checksum = open(path + '.md5').read().strip() if os.path.exists(path + '.md5') else hashlib.md5(open(path, 'rb').read()).hexdigest()
                info[name] = {'version': best[0], 'file': best[1], 'checksum': checksum}
            elif name == 'software':
                info[name] = {'version': '0'}  # nothing placed: nothing newer than any installed version
        return info

    def devices(self):
        seen = {}
        for item in self.received.get('send', []):
            frame = bytes.fromhex(item['frame'])
            if len(frame) == 26:
                seen[frame[11:15].hex().upper()] = (frame[3:5].hex().upper(), item['time'])
        return seen


def handler_for(server):
    class Handler(BaseHTTPRequestHandler):
        def reply(self, value, status=200, body=None):
            body = body if body is not None else json.dumps(value).encode()
            self.send_response(status)
            self.send_header('Content-Length', str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def form(self):
            raw = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()
            return raw, {k: v[0] for k, v in parse_qs(raw, keep_blank_values=True).items()}

        def authorized(self, query):
            if query.get('api_key', [''])[0] == server.api_key:
                return True
            self.reply({'ack': 'ERROR', 'msg': 'invalid api_key'}, 403)
            return False

        def do_GET(self):
            url = urlparse(self.path)
            query = parse_qs(url.query)
            parts = url.path.strip('/').split('/')
            if url.path == '/stub/state':
                with server.lock:
                    return self.reply({'received': server.received, 'queued': server.queued})
            if len(parts) == 3 and parts[0] == 'soft' and parts[1] in ('downloads', 'config', 'script'):
                path = os.path.join(server.folder, parts[1], os.path.basename(parts[2]))
                if os.path.isfile(path):
                    return self.reply(None, body=open(path, 'rb').read())
                return self.reply({'ack': 'ERROR', 'msg': 'no such file'}, 404)
            if url.path == '/api/validatekey':
                return self.reply({'ack': 'OK' if query.get('api_key', [''])[0] == server.api_key else 'ERROR'})
            if url.path != '/api/request':
                return self.reply({'ack': 'ERROR', 'msg': 'not found'}, 404)
            if not self.authorized(query):
                return
            devices, cmd = server.devices(), query.get('cmd', [''])[0]
            if cmd == 'get_macs':
                return self.reply({'ack': 'OK', 'data': sorted(devices)})
            if cmd == 'get_macs_and_codes':
                return self.reply({'ack': 'OK', 'data': [[mac, devices[mac][0]] for mac in sorted(devices)]})
            if cmd == 'get_signal_null_macs':
                old = time.time() - server.null_minutes * 60
                return self.reply({'ack': 'OK', 'data': sorted(m for m, (_, t) in devices.items() if t < old)})
            self.reply({'ack': 'ERROR', 'msg': 'unknown cmd'}, 400)

        def do_POST(self):
            url = urlparse(self.path)
            query = parse_qs(url.query)
            name = url.path.strip('/').split('/')[-1]
            raw, form = self.form()
            if url.path.startswith('/stub/'):
                server.queue(name, json.loads(raw))
                return self.reply({'ack': 'OK'})
            if not self.authorized(query):
                return
            if name in FRAME_ENDPOINTS:
                data, signature = form.get('data', ''), form.get('signature', '')
                if not hmac.compare_digest(server.sign(data), signature):
                    return self.reply({'ack': 'ERROR', 'msg': 'bad signature'}, 403)
                for frame in dec(data):
                    server.store(name, {'frame': frame})
                answer = {'ack': 'OK'}
                batch = server.take(name, None)
                if batch is not None:
                    answer['data'] = enc(batch)
                    answer['signature_data'] = server.sign(answer['data'])
                return self.reply(answer)
            if name in ('query', 'sendgenericmsg'):
                payload = raw[5:] if raw.startswith('data=') else ''
                if payload:
                    try:
                        server.store('query_log', {'msg_log': json.loads(payload).get('msg_log', [])})
                    except ValueError:
                        server.store('query_log', {'msg_log': json.loads(unquote_plus(payload)).get('msg_log', [])})
                data = enc(server.take('actions' if name == 'query' else 'genericmsg', []))
                return self.reply({'signature' if name == 'query' else 'signature_data': server.sign(data), 'data': data})
            if name == 'update_nucleation_data':
                server.store('nucleation', {'hws': json.loads(raw[5:])})
                return self.reply({'ack': 'OK'})
            if name == 'report':
                server.store('report', {'report': json.loads(form.get('report', '{}'))})
                return self.reply({'ack': 'OK'})
            if name == 'update':
                return self.reply(server.packages())
            self.reply({'ack': 'ERROR', 'msg': 'not found'}, 404)

        def log_message(self, fmt, *args):
            print('%s %s' % (self.log_date_time_string(), fmt % args), flush=True)

    return Handler


def main():
    parser = argparse.ArgumentParser(description='Melletra server stand-in')
    parser.add_argument('--port', type=int, default=8780)
    parser.add_argument('--api-key', default='KEY123')
    parser.add_argument('--folder', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'melletra_data'))
    parser.add_argument('--null-minutes', type=float, default=60, help='devices silent this long are signal-null')
    args = parser.parse_args()
    os.makedirs(args.folder, exist_ok=True)
    server = Server(args.api_key, args.folder, args.null_minutes)
    print('Melletra stand-in on 127.0.0.1:%d, data in %s' % (args.port, args.folder), flush=True)
    ThreadingHTTPServer(('127.0.0.1', args.port), handler_for(server)).serve_forever()


if __name__ == '__main__':
    main()
