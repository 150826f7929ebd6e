#!/usr/bin/env python3
# Stand-in for the web sites the program talks to: totalcmd.net,
# www.ghisler.com, api.github.com and github.com, none of which can be reached
# from the test machines. It is a local HTTP proxy (the program's HTTP stack
# honours the http_proxy variable, also for https): CONNECT to one of those
# four hosts on port 443 is answered with "200 Connection established" and
# then TLS with a certificate of the stand-in's own CA (made into the state
# directory by certs.py), and the requests inside are answered from
# catalogue.json (sites.py). Plain "GET http://host/..." proxy requests are
# answered the same way. Every other host gets 502.
#
#   python3 stubs/sites/server.py --port 8808 --state DIR [--token TOKEN]
#
# Prints "ready" on stdout once it listens (on 127.0.0.1 only); logs one line
# per request on stderr. Standard library and the openssl CLI only (and 7zz for
# the .7z download).
import sys

sys.dont_write_bytecode = True  # keep __pycache__ out of the work tree

import argparse
import http.server
import os
import socket
import ssl
import tempfile
import traceback
import urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, HERE)

import certs  # noqa: E402
import sites  # noqa: E402

DEFAULT_TOKEN = "ghp_standin_valid"


def log(msg):
    sys.stderr.write("[sites] %s\n" % msg)
    sys.stderr.flush()


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "sites-stand-in"
    # Longer than the program's idle keep-alive (Mono drops idle connections
    # after 100 s), so the stand-in never closes a connection under it.
    timeout = 300
    tunnel_host = None   # set on the handler class used inside a CONNECT tunnel

    def version_string(self):
        return self.server_version

    def log_message(self, fmt, *args):
        log("%s %s" % (self.tunnel_host or "proxy", fmt % args))

    def log_request(self, code="-", size="-"):
        pass   # reply() logs instead, with the full URL and the body size

    # ---- answering ------------------------------------------------------------------------

    def reply(self, resp, url):
        head_only = self.command == "HEAD"
        self.send_response(resp.status)
        for k, v in resp.headers:
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(resp.body)))
        if self.close_connection:
            self.send_header("Connection", "close")
        self.end_headers()
        if not head_only:
            self.wfile.write(resp.body)
        self.wfile.flush()
        log("%s %s -> %d (%d bytes)" % (self.command, url, resp.status, len(resp.body)))

    def plain(self, status, text, url):
        self.reply(sites.Response(status, text, "text/plain; charset=utf-8"), url)

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        host = host.strip("[]").lower()
        if host not in sites.HOSTS or port != "443":
            self.close_connection = True
            self.plain(502, "The stand-in does not serve %s\n" % self.path, "CONNECT " + self.path)
            return
        self.wfile.write(b"HTTP/1.1 200 Connection established\r\n\r\n")
        self.wfile.flush()
        self.close_connection = True
        log("CONNECT %s:443 from %s:%d" % (host, self.client_address[0], self.client_address[1]))
        try:
            tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            log("TLS handshake for %s failed: %s" % (host, e))
            return
        try:
            tunnel = type("Tunnel", (Handler,), {"tunnel_host": host})
            tunnel(tls, self.client_address, self.server)
        except (ssl.SSLError, OSError) as e:
            log("connection to %s ended: %s" % (host, e))
        finally:
            try:
                tls.close()
            except OSError:
                pass

    def serve(self):
        target = self.path
        if self.tunnel_host:
            host = self.tunnel_host
            if target.lower().startswith("https://"):
                target = urllib.parse.urlunsplit(("", "") + urllib.parse.urlsplit(target)[2:]) or "/"
            url = "https://" + host + target
        elif "://" in target:
            parts = urllib.parse.urlsplit(target)
            host = (parts.hostname or "").lower()
            url = target
            target = urllib.parse.urlunsplit(("", "") + parts[2:]) or "/"
            if host not in sites.HOSTS or parts.scheme != "http" or parts.port not in (None, 80):
                self.plain(502, "The stand-in does not serve %s\n" % url, url)
                return
        else:
            # A request to the proxy itself.
            host = (self.headers.get("Host") or "").split(":")[0].lower()
            if host not in sites.HOSTS:
                if target.split("?")[0] == "/":
                    self.plain(200, "sites stand-in: ready\n", target)
                else:
                    self.plain(404, "not found\n", target)
                return
            url = "http://" + host + target
        try:
            resp = self.server.site.route(host, self.command, target, self.headers)
        except Exception as e:  # a broken catalogue entry must not kill the connection
            log("error for %s: %s" % (url, traceback.format_exc().strip()))
            resp = sites.Response(500, "stand-in error: %s\n" % e, "text/plain; charset=utf-8")
        self.reply(resp, url)

    do_GET = serve
    do_HEAD = serve

    def refuse(self):
        self.plain(405, "method not allowed\n", self.path)

    do_POST = do_PUT = do_DELETE = do_PATCH = do_OPTIONS = refuse


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True
    allow_reuse_address = True

    def handle_error(self, request, client_address):
        e = sys.exc_info()[1]
        log("connection from %s:%d failed: %r" % (client_address[0], client_address[1], e))


def main(argv=None):
    ap = argparse.ArgumentParser(description="Local stand-in for totalcmd.net, www.ghisler.com, "
                                             "api.github.com and github.com (an HTTP proxy).")
    ap.add_argument("--port", type=int, default=8808, help="port on 127.0.0.1 (0 = any free port; "
                                                           "the port is written to DIR/port)")
    ap.add_argument("--state", default=os.path.join(tempfile.gettempdir(), "sites-stand-in"),
                    help="directory for ca.crt, the keys and the port file (made if missing)")
    ap.add_argument("--token", default=DEFAULT_TOKEN,
                    help="the one GitHub token the stand-in accepts (default %s)" % DEFAULT_TOKEN)
    ap.add_argument("--anon-limit", type=int, default=60,
                    help="anonymous GitHub API requests allowed per hour of this run (default 60)")
    args = ap.parse_args(argv)

    state = os.path.abspath(args.state)
    cert, key = certs.ensure(state)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.minimum_version = ssl.TLSVersion.TLSv1_2
    tls.load_cert_chain(cert, key)
    tls.set_alpn_protocols(["http/1.1"])

    site = sites.Site(HERE, state, args.token, args.anon_limit)
    httpd = Server(("127.0.0.1", args.port), Handler)
    httpd.tls = tls
    httpd.site = site
    port = httpd.server_address[1]
    with open(os.path.join(state, "port"), "w") as f:
        f.write("%d\n" % port)
    log("listening on 127.0.0.1:%d, state %s, CA %s" % (port, state, os.path.join(state, "ca.crt")))
    print("ready", flush=True)
    try:
        httpd.serve_forever(poll_interval=0.2)
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
