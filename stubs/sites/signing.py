# Stand-in for the release signing behind the program's own GitHub release
# (the ObdaTo.exe.sig asset on github.com): a minisign-format signature made
# with a key this stand-in invents for each run. The stand-in cannot hold the
# real release key, so the program's signature check must refuse what it
# serves; that refusal is the correct result.
#
# Ed25519 follows the pure-Python reference of RFC 8032 (section 6); it only
# signs a few small messages per run, so speed does not matter. Standard
# library only.
import base64
import hashlib
import os

_P = 2 ** 255 - 19
_Q = 2 ** 252 + 27742317777372353535851937790883648493
_D = -121665 * pow(121666, _P - 2, _P) % _P
_SQRT_M1 = pow(2, (_P - 1) // 4, _P)


def _add(a, b):
    # Extended homogeneous coordinates (X, Y, Z, T).
    A = (a[1] - a[0]) * (b[1] - b[0]) % _P
    B = (a[1] + a[0]) * (b[1] + b[0]) % _P
    C = 2 * a[3] * b[3] * _D % _P
    D = 2 * a[2] * b[2] % _P
    E, F, G, H = B - A, D - C, D + C, B + A
    return (E * F % _P, G * H % _P, F * G % _P, E * H % _P)


def _mul(s, pt):
    acc = (0, 1, 1, 0)
    while s > 0:
        if s & 1:
            acc = _add(acc, pt)
        pt = _add(pt, pt)
        s >>= 1
    return acc


def _equal(a, b):
    return ((a[0] * b[2] - b[0] * a[2]) % _P == 0 and
            (a[1] * b[2] - b[1] * a[2]) % _P == 0)


def _recover_x(y, sign):
    if y >= _P:
        return None
    x2 = (y * y - 1) * pow(_D * y * y + 1, _P - 2, _P)
    if x2 == 0:
        return None if sign else 0
    x = pow(x2, (_P + 3) // 8, _P)
    if (x * x - x2) % _P != 0:
        x = x * _SQRT_M1 % _P
    if (x * x - x2) % _P != 0:
        return None
    if (x & 1) != sign:
        x = _P - x
    return x


_GY = 4 * pow(5, _P - 2, _P) % _P
_GX = _recover_x(_GY, 0)
_G = (_GX, _GY, 1, _GX * _GY % _P)


def _compress(pt):
    zi = pow(pt[2], _P - 2, _P)
    x, y = pt[0] * zi % _P, pt[1] * zi % _P
    return (y | ((x & 1) << 255)).to_bytes(32, "little")


def _decompress(b):
    if len(b) != 32:
        return None
    y = int.from_bytes(b, "little")
    sign = y >> 255
    y &= (1 << 255) - 1
    x = _recover_x(y, sign)
    return None if x is None else (x, y, 1, x * y % _P)


def _hint(m):
    return int.from_bytes(hashlib.sha512(m).digest(), "little") % _Q


def _expand(secret):
    h = hashlib.sha512(secret).digest()
    a = int.from_bytes(h[:32], "little")
    a &= (1 << 254) - 8
    a |= 1 << 254
    return a, h[32:]


def public_key(secret):
    """32-byte Ed25519 public key for a 32-byte seed."""
    return _compress(_mul(_expand(secret)[0], _G))


def sign(secret, msg):
    a, prefix = _expand(secret)
    A = _compress(_mul(a, _G))
    r = _hint(prefix + msg)
    R = _compress(_mul(r, _G))
    s = (r + _hint(R + A + msg) * a) % _Q
    return R + s.to_bytes(32, "little")


def verify(public, msg, sig):
    if len(public) != 32 or len(sig) != 64:
        return False
    A = _decompress(public)
    R = _decompress(sig[:32])
    if A is None or R is None:
        return False
    s = int.from_bytes(sig[32:], "little")
    if s >= _Q:
        return False
    h = _hint(sig[:32] + public + msg)
    return _equal(_mul(s, _G), _add(R, _mul(h, A)))


class MinisignKey:
    """A throw-away minisign key pair ("Ed" algorithm, random 8-byte key id)."""

    def __init__(self, seed=None, key_id=None):
        self.seed = seed if seed is not None else os.urandom(32)
        self.key_id = key_id if key_id is not None else os.urandom(8)
        self.public = public_key(self.seed)

    @property
    def key_id_hex(self):
        # minisign prints the id as a little-endian 64-bit number in upper-case hex.
        return self.key_id[::-1].hex().upper()

    def public_file(self):
        return ("untrusted comment: minisign public key: %s\n%s\n" % (
            self.key_id_hex,
            base64.b64encode(b"Ed" + self.key_id + self.public).decode("ascii")))

    def sign_file(self, data, file_name, timestamp):
        """The text of a .minisig/.sig file for data: the pre-hashed "ED" form
        (Ed25519 over BLAKE2b-512 of the data), as current minisign writes it."""
        digest = hashlib.blake2b(data, digest_size=64).digest()
        sig = sign(self.seed, digest)
        trusted = "timestamp:%d\tfile:%s\thashed" % (timestamp, file_name)
        global_sig = sign(self.seed, sig + trusted.encode("utf-8"))
        return ("untrusted comment: signature from minisign secret key\n"
                "%s\n"
                "trusted comment: %s\n"
                "%s\n") % (
            base64.b64encode(b"ED" + self.key_id + sig).decode("ascii"),
            trusted,
            base64.b64encode(global_sig).decode("ascii"))


def verify_file(data, sig_text, pub_text):
    """Checks a minisign signature file against a public key file (both as
    text). Used by the self-test only; returns True or False."""
    pub = base64.b64decode(pub_text.strip().splitlines()[-1])
    lines = sig_text.strip().splitlines()
    blob = base64.b64decode(lines[1])
    alg, key_id, sig = blob[:2], blob[2:10], blob[10:]
    if pub[:2] != b"Ed" or key_id != pub[2:10]:
        return False
    msg = hashlib.blake2b(data, digest_size=64).digest() if alg == b"ED" else data
    if not verify(pub[10:], msg, sig):
        return False
    trusted = lines[2][len("trusted comment: "):]
    return verify(pub[10:], sig + trusted.encode("utf-8"), base64.b64decode(lines[3]))


if __name__ == "__main__":
    # Self-test: RFC 8032 test vector 1, then a round trip of the file format.
    seed = bytes.fromhex("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60")
    pub = bytes.fromhex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a")
    sig = bytes.fromhex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e06522490155"
                        "5fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b")
    assert public_key(seed) == pub
    assert sign(seed, b"") == sig
    assert verify(pub, b"", sig) and not verify(pub, b"x", sig)
    k = MinisignKey()
    text = k.sign_file(b"hello", "hello.txt", 1796040000)
    assert verify_file(b"hello", text, k.public_file())
    assert not verify_file(b"hellO", text, k.public_file())
    assert not verify_file(b"hello", text, MinisignKey().public_file())
    print("signing self-test ok")
