# Stand-in for the content of totalcmd.net, www.ghisler.com, api.github.com
# and github.com: renders every page, search result, feed, plugin index,
# release JSON and download from catalogue.json and the folders under
# plugins/. server.py does the proxying and TLS and calls route() here.
import datetime
import email.utils
import hashlib
import html
import json
import os
import re
import struct
import threading
import time
import urllib.parse
import zlib

import archives
import signing

TCNET = "totalcmd.net"
GHISLER = "www.ghisler.com"
API = "api.github.com"
GITHUB = "github.com"
HOSTS = (TCNET, GHISLER, API, GITHUB)

MONTHS = ("Jan", "Feb", "Mar", "Apr", "May", "Jun",
          "Jul", "Aug", "Sep", "Oct", "Nov", "Dec")

TYPE_TAG = {"wlx": ("lister", "Lister"), "wcx": ("packer", "Packer"),
            "wdx": ("content", "Content"), "wfx": ("fsplugin", "File system")}
GHISLER_SECTIONS = (("lister", "Lister plugins"), ("packer", "Packer plugins"),
                    ("content", "Content plugins"), ("fsplugin", "File system plugins"))
GHISLER_SECTION_OF = {"lister": "lister", "packer": "packer", "content": "content",
                      "fsplugin": "fsplugin", "filesystem": "fsplugin"}


def esc(s):
    return html.escape(s, quote=True)


def http_date(dt):
    return email.utils.format_datetime(dt.astimezone(datetime.timezone.utc), usegmt=True)


def iso(dt):
    return dt.astimezone(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def parse_iso(s):
    return datetime.datetime.strptime(s, "%Y-%m-%dT%H:%M:%SZ").replace(tzinfo=datetime.timezone.utc)


def size_text(n):
    return "%d KB" % max(1, round(n / 1024.0))


def stable_id(*parts):
    return zlib.crc32("/".join(parts).encode("utf-8")) + 100000000


class Response:
    def __init__(self, status, body=b"", content_type="text/html; charset=utf-8", headers=None):
        self.status = status
        self.body = body if isinstance(body, bytes) else body.encode("utf-8")
        self.headers = [("Content-Type", content_type)] if content_type else []
        self.headers += list(headers or [])


def redirect(url):
    return Response(302, b"", "text/html; charset=utf-8", [("Location", url)])


class Plugin:
    def __init__(self, d, site):
        self.d = d
        self.site = site
        self.name = d["name"]
        self.type = d["type"]
        self.version = d["version"]
        y, m, day = (int(x) for x in d["date"].split("-"))
        # Noon UTC, so the day is the same in every time zone the program runs in.
        self.date = datetime.datetime(y, m, day, 12, 0, 0, tzinfo=datetime.timezone.utc)
        self.folder = "%s-%s" % (self.name, self.version)
        self.tcnet = d.get("tcnet")
        self.ghisler = d.get("ghisler")
        self.github = d.get("github")

    def archive(self, archive_name):
        return self.site.archives.get(self.folder, archive_name, self.date)

    # totalcmd.net
    @property
    def slug(self):
        return self.tcnet["slug"]

    @property
    def title(self):
        return self.tcnet.get("title", self.name)

    def tcnet_url(self):
        return "https://%s/plugins/%s" % (TCNET, self.slug)

    def tcnet_file_url(self):
        return "https://%s/files/%s" % (TCNET, self.tcnet["archive"])

    def tcnet_hash(self):
        real = self.archive(self.tcnet["archive"]).sha256
        if self.tcnet.get("wrong_hash"):
            # Deliberately not the archive's hash: the SHA-256 of a different text.
            return hashlib.sha256(("not the archive of %s %s" % (self.name, self.version))
                                  .encode("utf-8")).hexdigest()
        return real

    # www.ghisler.com
    def ghisler_url(self):
        if self.ghisler.get("link") == "github":
            return "https://%s/%s" % (GITHUB, self.github["repo"])
        return "https://%s/dl/%s" % (GHISLER, self.ghisler["archive"])


class Release:
    """A GitHub repository with one (latest) release."""

    def __init__(self, repo, tag, name, published, body, assets):
        self.repo = repo
        self.owner = repo.split("/")[0]
        self.tag = tag
        self.name = name
        self.published = published
        self.body = body
        self.assets = assets      # list of (name, content_type, callable -> archives.Archive)

    def asset_url(self, name):
        return "https://%s/%s/releases/download/%s/%s" % (
            GITHUB, self.repo, urllib.parse.quote(self.tag), urllib.parse.quote(name))

    def html_url(self):
        return "https://%s/%s/releases/tag/%s" % (GITHUB, self.repo, urllib.parse.quote(self.tag))

    def find_asset(self, name):
        for a in self.assets:
            if a[0] == name:
                return a
        return None

    def json(self):
        rid = stable_id(self.repo, self.tag)
        api = "https://%s/repos/%s" % (API, self.repo)
        out_assets = []
        for name, ctype, get in self.assets:
            a = get()
            out_assets.append({
                "url": "%s/releases/assets/%d" % (api, stable_id(self.repo, self.tag, name)),
                "id": stable_id(self.repo, self.tag, name),
                "name": name,
                "label": None,
                "content_type": ctype,
                "state": "uploaded",
                "size": len(a),
                "digest": "sha256:" + a.sha256,
                "download_count": 0,
                "created_at": iso(self.published),
                "updated_at": iso(self.published),
                "browser_download_url": self.asset_url(name),
            })
        return {
            "url": "%s/releases/%d" % (api, rid),
            "assets_url": "%s/releases/%d/assets" % (api, rid),
            "html_url": self.html_url(),
            "id": rid,
            "author": {"login": self.owner, "type": "User"},
            "tag_name": self.tag,
            "target_commitish": "main",
            "name": self.name,
            "draft": False,
            "prerelease": False,
            "created_at": iso(self.published),
            "published_at": iso(self.published),
            "assets": out_assets,
            "tarball_url": "%s/tarball/%s" % (api, self.tag),
            "zipball_url": "%s/zipball/%s" % (api, self.tag),
            "body": self.body,
        }


class RateLimits:
    """GitHub's core quota, counted for this run: 5000 for the valid token,
    60 (--anon-limit) for anonymous callers, reset every hour."""

    def __init__(self, token, anon_limit):
        self.token = token
        self.lock = threading.Lock()
        self.limits = {"token": 5000, "anon": anon_limit}
        self.used = {"token": 10, "anon": 0}
        self.reset = int(time.time()) + 3600

    def who(self, headers):
        """'token', 'anon', or None for credentials GitHub would refuse."""
        auth = (headers.get("Authorization") or "").strip()
        if not auth:
            return "anon"
        parts = auth.split(None, 1)
        if len(parts) == 2 and parts[0].lower() in ("bearer", "token") and parts[1].strip() == self.token:
            return "token"
        return None

    def _tick(self):
        now = int(time.time())
        if now >= self.reset:
            self.used = {k: 0 for k in self.used}
            self.reset = now + 3600

    def take(self, who):
        """Counts one core request; False when the quota is used up."""
        with self.lock:
            self._tick()
            if self.used[who] >= self.limits[who]:
                return False
            self.used[who] += 1
            return True

    def snapshot(self, who):
        with self.lock:
            self._tick()
            lim, used = self.limits[who], self.used[who]
            return {"limit": lim, "used": used, "remaining": lim - used, "reset": self.reset}

    def headers(self, who):
        s = self.snapshot(who)
        return [("X-RateLimit-Limit", str(s["limit"])),
                ("X-RateLimit-Remaining", str(s["remaining"])),
                ("X-RateLimit-Reset", str(s["reset"])),
                ("X-RateLimit-Used", str(s["used"])),
                ("X-RateLimit-Resource", "core")]


def fake_exe(version, size=65536):
    """Filler bytes shaped like a 32-bit PE image; not executable."""
    head = bytearray(b"MZ" + b"\0" * 58 + struct.pack("<i", 64))
    head += b"PE\0\0" + struct.pack("<H", 0x014C) + b"\0" * 18
    head += ("Stand-in release file ObdaTo.exe %s. Not executable.\n" % version).encode("ascii")
    i = 0
    while len(head) < size:
        head += hashlib.sha256(("exe %s %d" % (version, i)).encode("ascii")).digest()
        i += 1
    return bytes(head[:size])


class Site:
    def __init__(self, here, state_dir, token, anon_limit=60):
        with open(os.path.join(here, "catalogue.json"), encoding="utf-8") as f:
            cat = json.load(f)
        self.archives = archives.Archives(os.path.join(here, "plugins"))
        self.plugins = [Plugin(d, self) for d in cat["plugins"]]
        self.rates = RateLimits(token, anon_limit)
        self.releases = {}
        for p in self.plugins:
            if p.github:
                self._add_plugin_release(p)
        self._add_self_release(cat["self_release"], state_dir)

    # ---- catalogue ------------------------------------------------------------------------

    def _add_plugin_release(self, p):
        g = p.github
        assets = [(g["asset"], "application/zip",
                   lambda p=p, n=g["asset"]: p.archive(n))]
        for extra in g.get("extra_assets", []):
            assets.append((extra["name"], "application/zip",
                           lambda f=extra["folder"], n=extra["name"], p=p:
                           self.archives.get(f, n, p.date)))
        rel = Release(g["repo"], g["tag"], g.get("name", "%s %s" % (p.name, p.version)),
                      parse_iso(g["published_at"]), g.get("body", ""), assets)
        self.releases[g["repo"].lower()] = rel

    def _add_self_release(self, s, state_dir):
        published = parse_iso(s["published_at"])
        version = s["tag"].lstrip("vV")
        exe = self.archives.put(("self", s["asset"]), fake_exe(version))
        # A key made up for this run: the program must refuse the signature.
        key = signing.MinisignKey()
        sig_text = key.sign_file(exe.data, s["asset"], int(published.timestamp()))
        sig = self.archives.put(("self", s["asset"] + ".sig"), sig_text.encode("ascii"))
        with open(os.path.join(state_dir, "minisign.pub"), "w") as f:
            f.write(key.public_file())
        assets = [(s["asset"], "application/x-msdownload", lambda: exe),
                  (s["asset"] + ".sig", "application/octet-stream", lambda: sig)]
        self.releases[s["repo"].lower()] = Release(s["repo"], s["tag"], s.get("name", s["tag"]),
                                                   published, s.get("body", ""), assets)

    def tcnet_plugins(self):
        return [p for p in self.plugins if p.tcnet]

    def ghisler_plugins(self):
        return [p for p in self.plugins if p.ghisler]

    # ---- routing --------------------------------------------------------------------------

    def route(self, host, method, target, headers):
        parts = urllib.parse.urlsplit(target)
        path = parts.path or "/"
        query = urllib.parse.parse_qs(parts.query, keep_blank_values=True)
        if host == TCNET:
            return self.tcnet(path, query)
        if host == GHISLER:
            return self.ghisler(path)
        if host == API:
            return self.api(path, headers)
        if host == GITHUB:
            return self.github_com(path)
        return Response(502, "unknown host\n", "text/plain; charset=utf-8")

    def download(self, archive, last_modified, name):
        return Response(200, archive.data, "application/octet-stream",
                        [("Last-Modified", http_date(last_modified)),
                         ("Content-Disposition", 'attachment; filename="%s"' % name),
                         ("Accept-Ranges", "none")])

    # ---- totalcmd.net ---------------------------------------------------------------------

    def tcnet_layout(self, title, main, status=200):
        page = ("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n"
                "<title>%s - totalcmd.net</title>\n"
                "<link rel=\"alternate\" type=\"application/rss+xml\" href=\"https://totalcmd.net/rss.xml\">\n"
                "</head>\n<body>\n"
                "<nav class=\"navbar\"><a class=\"navbar-brand\" href=\"https://totalcmd.net/\">totalcmd.net</a>\n"
                "<form class=\"search\" action=\"https://totalcmd.net/plugins\" method=\"get\">"
                "<input type=\"search\" name=\"q\" placeholder=\"Search plugins\"></form></nav>\n"
                "<main class=\"container\">\n%s</main>\n"
                "<footer><p>Stand-in site for local tests.</p></footer>\n</body>\n</html>\n") % (esc(title), main)
        return Response(status, page)

    def tcnet_not_found(self):
        return self.tcnet_layout("Not found",
                                 "<h2>Not found</h2>\n<p>There is no such page.</p>\n", 404)

    def tcnet_card(self, p):
        return ("<div class=\"card\">\n"
                "<h3 class=\"card-title\"><a href=\"%s\">%s</a> <span class=\"ver\">%s</span></h3>\n"
                "<p class=\"card-text\">%s</p>\n"
                "<span class=\"tag tag-%s\">%s</span>\n"
                "</div>\n") % (esc(p.tcnet_url()), esc(p.title), esc(p.version),
                               esc(p.d.get("description", "")), TYPE_TAG[p.type][0], TYPE_TAG[p.type][1])

    def tcnet(self, path, query):
        if path in ("/", "/index.html"):
            cards = "".join(self.tcnet_card(p) for p in
                            sorted(self.tcnet_plugins(), key=lambda p: p.date, reverse=True))
            return self.tcnet_layout("Plugins and addons", "<h2>Recently updated</h2>\n" + cards)
        if path in ("/plugins", "/plugins/"):
            term = (query.get("q") or [""])[0].strip()
            hits = [p for p in self.tcnet_plugins()
                    if term.lower() in p.title.lower() or term.lower() in p.slug.lower()]
            head = ("<h2>Search: %s</h2>\n<p class=\"count\">%d result%s</p>\n"
                    % (esc(term), len(hits), "" if len(hits) == 1 else "s")) if term else "<h2>All plugins</h2>\n"
            body = "".join(self.tcnet_card(p) for p in hits) or "<p class=\"empty\">Nothing found.</p>\n"
            return self.tcnet_layout("Search" if term else "All plugins", head + body)
        m = re.fullmatch(r"/plugins/([^/]+)", path)
        if m:
            slug = urllib.parse.unquote(m.group(1)).lower()
            for p in self.tcnet_plugins():
                if p.slug.lower() == slug:
                    return self.tcnet_page(p)
            return self.tcnet_not_found()
        m = re.fullmatch(r"/files/([^/]+)", path)
        if m:
            name = urllib.parse.unquote(m.group(1))
            for p in self.tcnet_plugins():
                if p.tcnet["archive"] == name:
                    return self.download(p.archive(name), p.date, name)
            return self.tcnet_not_found()
        if path == "/rss.xml":
            return self.tcnet_rss()
        return self.tcnet_not_found()

    def tcnet_page(self, p):
        a = p.archive(p.tcnet["archive"])
        tag, tag_text = TYPE_TAG[p.type]
        main = ("<article class=\"plugin\">\n"
                "<h1>%(title)s <span class=\"ver\">%(ver)s</span></h1>\n"
                "<p class=\"lead\">%(desc)s</p>\n"
                "<div class=\"tags\"><span class=\"tag tag-%(tag)s\">%(tagtext)s</span></div>\n"
                "<div class=\"download-box\">\n"
                "<a class=\"btn btn-primary btn-block\" href=\"%(url)s\">Download <small>%(size)s</small></a>\n"
                "<p class=\"file-name\">%(file)s</p>\n"
                "<p class=\"pkg-note\">%(note)s</p>\n"
                "<p class=\"hash\">SHA-256: <code class=\"file-hash\">%(hash)s</code></p>\n"
                "</div>\n"
                "<dl class=\"meta\">\n"
                "<dt>Version</dt>\n<dd>%(ver)s</dd>\n"
                "<dt>Updated</dt>\n<dd>%(updated)s</dd>\n"
                "<dt>Author</dt>\n<dd>%(author)s</dd>\n"
                "<dt>Type</dt>\n<dd>%(type)s</dd>\n"
                "</dl>\n"
                "</article>\n") % {
            "title": esc(p.title), "ver": esc(p.version), "desc": esc(p.d.get("description", "")),
            "tag": tag, "tagtext": tag_text, "url": esc(p.tcnet_file_url()), "size": size_text(len(a)),
            "file": esc(p.tcnet["archive"]), "note": esc(p.tcnet.get("note", ".%s plugin" % p.type)),
            "hash": p.tcnet_hash(),
            "updated": "%d %s %d" % (p.date.day, MONTHS[p.date.month - 1], p.date.year),
            "author": esc(p.d.get("author", "")), "type": p.type}
        return self.tcnet_layout("%s %s" % (p.title, p.version), main)

    def tcnet_rss(self):
        items = []
        for p in sorted(self.tcnet_plugins(), key=lambda p: p.date, reverse=True):
            items.append("<item>\n<title>%s %s</title>\n<link>%s</link>\n"
                         "<guid isPermaLink=\"true\">%s</guid>\n<pubDate>%s</pubDate>\n"
                         "<category>%s</category>\n<description>%s</description>\n</item>\n"
                         % (esc(p.title), esc(p.version), esc(p.tcnet_url()), esc(p.tcnet_url()),
                            http_date(p.date), TYPE_TAG[p.type][1], esc(p.d.get("description", ""))))
        latest = max((p.date for p in self.tcnet_plugins()), default=None)
        xml = ("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<rss version=\"2.0\">\n<channel>\n"
               "<title>totalcmd.net - plugins and addons</title>\n<link>https://totalcmd.net/</link>\n"
               "<description>Recently updated plugins (stand-in)</description>\n"
               "<language>en</language>\n%s%s</channel>\n</rss>\n") % (
            ("<lastBuildDate>%s</lastBuildDate>\n" % http_date(latest)) if latest else "",
            "".join(items))
        return Response(200, xml, "application/rss+xml; charset=utf-8")

    # ---- www.ghisler.com ------------------------------------------------------------------

    def ghisler(self, path):
        if path == "/plugins.htm":
            return self.ghisler_index()
        m = re.fullmatch(r"/dl/([^/]+)", path)
        if m:
            name = urllib.parse.unquote(m.group(1))
            for p in self.ghisler_plugins():
                if p.ghisler.get("archive") == name:
                    return self.download(p.archive(name), p.date, name)
        if path in ("/", "/index.htm"):
            page = ("<html><head><title>Total Commander - home</title></head><body>\n"
                    "<h1>Total Commander</h1>\n<p><a href=\"plugins.htm\">Plugins</a></p>\n"
                    "</body></html>\n")
            return Response(200, page.encode("iso-8859-1"), "text/html; charset=iso-8859-1")
        page = "<html><head><title>404 Not Found</title></head><body><h1>Not Found</h1></body></html>\n"
        return Response(404, page.encode("iso-8859-1"), "text/html; charset=iso-8859-1")

    def ghisler_row(self, p):
        g = p.ghisler
        cell = "<strong>%s</strong>" % esc(p.name)
        if g.get("show_version", True):
            cell += "<br><strong>%s</strong>" % esc(p.version)
        cell += "<br>%s" % p.date.strftime("%Y/%m/%d")
        label = "github" if g.get("link") == "github" else "download"
        return ("<tr><td>%s</td><td><a href=\"%s\">%s</a></td><td>%s</td></tr>\n"
                % (cell, esc(p.ghisler_url()), label, esc(p.d.get("description", ""))))

    def ghisler_index(self):
        out = ["<html>\n<head>\n<meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\">\n"
               "<title>Total Commander - Plugins</title>\n</head>\n<body>\n"
               "<h2>Plugins for Total Commander</h2>\n"
               "<p>Plugins by independent authors, listed as a service (stand-in page, \u00a9 2026). "
               "Sorted by type; the newest are at the top of each section.</p>\n"]
        for key, heading in GHISLER_SECTIONS:
            rows = [p for p in self.ghisler_plugins()
                    if GHISLER_SECTION_OF[p.ghisler["section"]] == key]
            rows.sort(key=lambda p: p.date, reverse=True)
            out.append("<h4>%s</h4>\n<table border=\"1\" cellpadding=\"3\">\n" % heading)
            out.append("<tr><th>Name / version / date</th><th>Link</th><th>Description</th></tr>\n")
            out.extend(self.ghisler_row(p) for p in rows)
            out.append("</table>\n")
        out.append("<h4>Other add-ons</h4>\n<p>Tools that are not plugins are listed on the "
                   "<a href=\"addons.htm\">add-ons page</a>.</p>\n</body>\n</html>\n")
        body = "".join(out).encode("iso-8859-1", "xmlcharrefreplace")
        return Response(200, body, "text/html; charset=iso-8859-1")

    # ---- api.github.com -------------------------------------------------------------------

    def api_json(self, status, obj, extra=None):
        body = json.dumps(obj, indent=2, ensure_ascii=False) + "\n"
        return Response(status, body, "application/json; charset=utf-8",
                        [("X-GitHub-Media-Type", "github.v3; format=json")] + list(extra or []))

    def api_error(self, status, message, doc="https://docs.github.com/rest", extra=None):
        return self.api_json(status, {"message": message, "documentation_url": doc,
                                      "status": str(status)}, extra)

    def api(self, path, headers):
        who = self.rates.who(headers)
        if who is None:
            return self.api_error(401, "Bad credentials")
        path = path.rstrip("/") or "/"
        if path == "/rate_limit":
            core = self.rates.snapshot(who)
            other = lambda lim: {"limit": lim, "used": 0, "remaining": lim, "reset": core["reset"]}
            return self.api_json(200, {
                "resources": {"core": core, "search": other(30 if who == "token" else 10),
                              "graphql": other(5000 if who == "token" else 0),
                              "code_search": other(10)},
                "rate": core}, self.rates.headers(who))
        if not self.rates.take(who):
            return self.api_error(403, "API rate limit exceeded for 127.0.0.1. (But here's the good news: "
                                  "Authenticated requests get a higher rate limit. Check out the "
                                  "documentation for more details.)",
                                  "https://docs.github.com/rest/overview/resources-in-the-rest-api#rate-limiting",
                                  self.rates.headers(who))
        rl = self.rates.headers(who)
        m = re.fullmatch(r"/repos/([\w.\-]+)/([\w.\-]+)(/.*)?", path)
        rel = self.releases.get(("%s/%s" % (m.group(1), m.group(2))).lower()) if m else None
        if rel is not None:
            rest = m.group(3) or ""
            if rest == "/releases/latest" or rest == "/releases/tags/" + rel.tag:
                return self.api_json(200, rel.json(), rl)
            if rest == "/releases":
                return self.api_json(200, [rel.json()], rl)
            if rest == "":
                return self.api_json(200, {
                    "id": stable_id(rel.repo), "name": rel.repo.split("/")[1], "full_name": rel.repo,
                    "owner": {"login": rel.owner}, "private": False,
                    "html_url": "https://%s/%s" % (GITHUB, rel.repo),
                    "url": "https://%s/repos/%s" % (API, rel.repo), "default_branch": "main"}, rl)
        return self.api_error(404, "Not Found",
                              "https://docs.github.com/rest/releases/releases#get-the-latest-release", rl)

    # ---- github.com -----------------------------------------------------------------------

    def github_layout(self, title, main, status=200):
        page = ("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n"
                "<title>%s</title>\n</head>\n<body>\n<header><a href=\"https://github.com/\">GitHub</a></header>\n"
                "<main>\n%s</main>\n</body>\n</html>\n") % (esc(title), main)
        return Response(status, page)

    def github_release_box(self, rel):
        links = "".join("<li><a href=\"%s\" rel=\"nofollow\">%s</a> <span class=\"size\">%s</span></li>\n"
                        % (esc(rel.asset_url(n)), esc(n), size_text(len(get())))
                        for n, _, get in rel.assets)
        return ("<section class=\"release\">\n<h2><a href=\"%s\">%s</a></h2>\n"
                "<p><span class=\"label\">Latest</span> <relative-time datetime=\"%s\">%s</relative-time></p>\n"
                "<div class=\"markdown-body\"><p>%s</p></div>\n"
                "<h3>Assets</h3>\n<ul class=\"assets\">\n%s</ul>\n</section>\n") % (
            esc(rel.html_url()), esc(rel.name), iso(rel.published), rel.published.strftime("%d %b %Y"),
            esc(rel.body).replace("\n", "<br>\n"), links)

    def github_com(self, path):
        m = re.fullmatch(r"/([\w.\-]+)/([\w.\-]+)(/.*)?", path)
        rel = self.releases.get(("%s/%s" % (m.group(1), m.group(2))).lower()) if m else None
        if rel is None:
            if path == "/":
                return self.github_layout("GitHub", "<h1>GitHub</h1>\n")
            return self.github_layout("Page not found", "<h1>404</h1>\n<p>This is not the web page "
                                      "you are looking for.</p>\n", 404)
        rest = (m.group(3) or "").rstrip("/")
        if rest == "":
            main = ("<h1><a href=\"https://github.com/%s\">%s</a> / <strong>%s</strong></h1>\n"
                    "<p class=\"about\">Public repository</p>\n"
                    "<p><a href=\"https://github.com/%s/releases\">Releases</a></p>\n%s") % (
                esc(rel.owner), esc(rel.owner), esc(rel.repo.split("/")[1]), esc(rel.repo),
                self.github_release_box(rel))
            return self.github_layout(rel.repo, main)
        if rest == "/releases" or rest == "/releases/tag/" + urllib.parse.quote(rel.tag) \
                or rest == "/releases/tag/" + rel.tag:
            return self.github_layout("Releases - " + rel.repo,
                                      "<h1>Releases: %s</h1>\n%s" % (esc(rel.repo), self.github_release_box(rel)))
        if rest == "/releases/latest":
            return redirect(rel.html_url())
        d = re.fullmatch(r"/releases/download/([^/]+)/([^/]+)", rest)
        if d and urllib.parse.unquote(d.group(1)) == rel.tag:
            a = rel.find_asset(urllib.parse.unquote(d.group(2)))
            if a is not None:
                return self.download(a[2](), rel.published, a[0])
        return self.github_layout("Page not found", "<h1>404</h1>\n<p>Not Found</p>\n", 404)
