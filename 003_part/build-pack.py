#!/usr/bin/env python3
"""Builds 003_part/Pack.zip from pack/ and one zip per mod in the build (out/mods/<Name>/), then sets the
launcher's ExpectedSha256 to the new pack's hash. Entry times and order are fixed, so the same inputs give the
same bytes. Run it from anywhere after `dotnet build WorldOfMe.slnx`: python3 003_part/build-pack.py"""
import hashlib
import io
import re
import zipfile
from pathlib import Path

PART = Path(__file__).resolve().parent
ROOT = PART.parent
PAYLOAD = "World-of-me-1.22.7"
TIME = (2026, 1, 1, 0, 0, 0)


def add(archive, name, data):
    info = zipfile.ZipInfo(name, TIME)
    info.create_system = 0
    info.compress_type = zipfile.ZIP_DEFLATED
    archive.writestr(info, data)


def zip_folder(folder):
    """Zips a folder as the game reads a mod: its files at the zip's root."""
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive:
        for name, path in sorted((p.relative_to(folder).as_posix(), p) for p in folder.rglob("*") if p.is_file()):
            add(archive, name, path.read_bytes())
    return buffer.getvalue()


def mods_in_build():
    """The mod projects of the numbered folders in the solution; stand-in mods under stubs/ stay out."""
    solution = (ROOT / "WorldOfMe.slnx").read_text(encoding="utf-8")
    for path in re.findall(r'<Project Path="([0-9]{3}_[^"/]+/[^"]+\.csproj)"', solution):
        project = ROOT / path
        # A project beside a modinfo.json is a mod (Directory.Build.props): it builds into out/mods/<project name>/.
        if not (project.parent / "modinfo.json").is_file():
            continue
        folder = ROOT / "out" / "mods" / project.stem
        if not (folder / "modinfo.json").is_file():
            raise SystemExit(f"{folder} is not built: run dotnet build WorldOfMe.slnx first")
        yield folder


def main():
    pack = io.BytesIO()
    with zipfile.ZipFile(pack, "w") as archive:
        payload = PART / "pack" / PAYLOAD
        for name, path in sorted((p.relative_to(payload).as_posix(), p) for p in payload.rglob("*") if p.is_file()):
            add(archive, f"{PAYLOAD}/{name}", path.read_bytes())
        add(archive, f"{PAYLOAD}/Mods/", b"")
        for folder in mods_in_build():
            add(archive, f"{PAYLOAD}/Mods/{folder.name}.zip", zip_folder(folder))
            print("mod:", folder.name)
    data = pack.getvalue()
    (PART / "Pack.zip").write_bytes(data)

    digest = hashlib.sha256(data).hexdigest().upper()
    source = PART / "src" / "Launcher.cs"
    text, count = re.subn(r'(const string ExpectedSha256 = ")[0-9A-F]{64}(")', rf"\g<1>{digest}\g<2>",
                          source.read_text(encoding="utf-8"))
    if count != 1:
        raise SystemExit("ExpectedSha256 line not found in " + str(source))
    source.write_text(text, encoding="utf-8")
    print("Pack.zip", len(data), "bytes, SHA-256", digest)


if __name__ == "__main__":
    main()
