# Stand-in for the TLS identity of totalcmd.net, www.ghisler.com,
# api.github.com and github.com: a certificate authority of the stand-in's own
# and one server certificate naming all four hosts, made with the openssl CLI
# into the state directory at first start. Nothing here is committed; a start
# script makes Mono trust DIR/ca.crt with `cert-sync --user DIR/ca.crt`.
import fcntl
import os
import subprocess

HOSTS = ("totalcmd.net", "www.ghisler.com", "api.github.com", "github.com")

CA_DAYS = 3650
SERVER_DAYS = 825


def _openssl(*args, cwd=None):
    r = subprocess.run(("openssl",) + args, cwd=cwd, stdout=subprocess.PIPE,
                       stderr=subprocess.PIPE, text=True)
    if r.returncode != 0:
        raise RuntimeError("openssl %s failed: %s" % (args[0], r.stderr.strip()))
    return r.stdout


def _ok(*args, cwd=None):
    return subprocess.run(("openssl",) + args, cwd=cwd, stdout=subprocess.DEVNULL,
                          stderr=subprocess.DEVNULL).returncode == 0


def _make_ca(d):
    _openssl("req", "-x509", "-newkey", "rsa:2048", "-sha256", "-nodes",
             "-days", str(CA_DAYS),
             "-keyout", "ca.key", "-out", "ca.crt",
             "-subj", "/O=Sites stand-in/CN=Sites stand-in local CA",
             "-addext", "basicConstraints=critical,CA:TRUE",
             "-addext", "keyUsage=critical,keyCertSign,cRLSign",
             "-addext", "subjectKeyIdentifier=hash",
             cwd=d)


def _make_server(d):
    with open(os.path.join(d, "server.ext"), "w") as f:
        f.write("basicConstraints=critical,CA:FALSE\n"
                "keyUsage=critical,digitalSignature,keyEncipherment\n"
                "extendedKeyUsage=serverAuth\n"
                "subjectKeyIdentifier=hash\n"
                "authorityKeyIdentifier=keyid,issuer\n"
                "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS) + "\n")
    _openssl("req", "-new", "-newkey", "rsa:2048", "-sha256", "-nodes",
             "-keyout", "server.key", "-out", "server.csr",
             "-subj", "/O=Sites stand-in/CN=" + HOSTS[0], cwd=d)
    _openssl("x509", "-req", "-in", "server.csr", "-CA", "ca.crt", "-CAkey", "ca.key",
             "-set_serial", "0x" + os.urandom(16).hex(), "-days", str(SERVER_DAYS),
             "-sha256", "-extfile", "server.ext", "-out", "server.crt", cwd=d)
    os.remove(os.path.join(d, "server.csr"))


def _server_usable(d):
    crt = os.path.join(d, "server.crt")
    if not (os.path.exists(crt) and os.path.exists(os.path.join(d, "server.key"))):
        return False
    if not _ok("verify", "-CAfile", "ca.crt", "server.crt", cwd=d):
        return False
    # Renew a day before expiry, and whenever the host list changed.
    if not _ok("x509", "-in", "server.crt", "-noout", "-checkend", "86400", cwd=d):
        return False
    text = _openssl("x509", "-in", "server.crt", "-noout", "-ext", "subjectAltName", cwd=d)
    return all("DNS:" + h in text for h in HOSTS)


def ensure(state_dir):
    """Makes DIR/ca.crt, ca.key, server.crt, server.key unless usable ones are
    there. Returns (cert_file, key_file) for the TLS server."""
    os.makedirs(state_dir, exist_ok=True)
    d = os.path.abspath(state_dir)
    old = os.umask(0o077)
    try:
        with open(os.path.join(d, "certs.lock"), "w") as lock:
            fcntl.flock(lock, fcntl.LOCK_EX)
            ca_ok = (os.path.exists(os.path.join(d, "ca.crt")) and
                     os.path.exists(os.path.join(d, "ca.key")) and
                     _ok("x509", "-in", "ca.crt", "-noout", "-checkend", "86400", cwd=d))
            if not ca_ok:
                _make_ca(d)
            if not ca_ok or not _server_usable(d):
                _make_server(d)
            os.chmod(os.path.join(d, "ca.crt"), 0o644)
            os.chmod(os.path.join(d, "server.crt"), 0o644)
    finally:
        os.umask(old)
    return os.path.join(d, "server.crt"), os.path.join(d, "server.key")
