# Stand-in for the download files of totalcmd.net, www.ghisler.com and
# github.com release assets: packs a folder under plugins/ into a .zip
# (zipfile, fixed timestamps) or a .7z (the 7zz command, fixed file times) on
# first request, and keeps the bytes for the rest of the run, so that HEAD,
# GET and every hash the stand-in prints agree.
import hashlib
import os
import shutil
import subprocess
import tempfile
import threading
import zipfile


class Archive:
    def __init__(self, data):
        self.data = data
        self.sha256 = hashlib.sha256(data).hexdigest()

    def __len__(self):
        return len(self.data)


def _files(folder):
    names = sorted((n for n in os.listdir(folder)
                    if os.path.isfile(os.path.join(folder, n))), key=str.lower)
    if not names:
        raise RuntimeError("no files in " + folder)
    return names


def _zip(folder, when):
    import io
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w") as z:
        for name in _files(folder):
            info = zipfile.ZipInfo(name, date_time=when.timetuple()[:6])
            info.create_system = 0          # MS-DOS, as a Windows packer writes it
            info.external_attr = 0x20       # the "archive" attribute
            info.compress_type = zipfile.ZIP_DEFLATED
            with open(os.path.join(folder, name), "rb") as f:
                z.writestr(info, f.read(), compresslevel=9)
    return buf.getvalue()


def _7z(folder, when):
    exe = shutil.which("7zz") or shutil.which("7z") or shutil.which("7za")
    if exe is None:
        raise RuntimeError("7zz not found (Debian package 7zip)")
    stamp = when.timestamp()
    with tempfile.TemporaryDirectory(prefix="sites-7z-") as tmp:
        names = _files(folder)
        for name in names:
            shutil.copyfile(os.path.join(folder, name), os.path.join(tmp, name))
            os.chmod(os.path.join(tmp, name), 0o644)
            os.utime(os.path.join(tmp, name), (stamp, stamp))
        out = os.path.join(tmp, "out.7z")
        r = subprocess.run([exe, "a", "-t7z", "-mx=9", "-mmt=1", "-mtc=off", "-mta=off",
                            "-bd", "-y", out, "--"] + names,
                           cwd=tmp, stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True)
        if r.returncode != 0:
            raise RuntimeError("7zz failed: " + r.stdout.strip()[-500:])
        with open(out, "rb") as f:
            return f.read()


class Archives:
    """Packs plugins/<folder> into an archive named like the download."""

    def __init__(self, plugins_dir):
        self.plugins_dir = plugins_dir
        self._cache = {}
        self._lock = threading.Lock()

    def get(self, folder, archive_name, when):
        key = (folder, archive_name)
        with self._lock:
            if key not in self._cache:
                path = os.path.join(self.plugins_dir, folder)
                if archive_name.lower().endswith(".7z"):
                    data = _7z(path, when)
                elif archive_name.lower().endswith(".zip"):
                    data = _zip(path, when)
                else:
                    raise RuntimeError("unknown archive type: " + archive_name)
                self._cache[key] = Archive(data)
            return self._cache[key]

    def put(self, key, data):
        """Registers bytes made elsewhere (the stand-in's own release asset)."""
        with self._lock:
            self._cache[key] = Archive(data)
            return self._cache[key]
