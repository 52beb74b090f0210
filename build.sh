#!/usr/bin/env bash
# Builds both programs, the stand-ins in stubs/ and the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/host/native/build.sh    # the Windows host's C library (Win32 DLL stand-ins) and its Mono config
bash stubs/SemSetup/payload.sh    # what the SEM setup stand-in installs: the agent built again at a newer version
dotnet build All.slnx -nologo -v q
# packages served by the gateway stand-in: the OPSWAT wrapper's (for the msiexec stand-in), the cache cleaner's
python3 - <<'EOF'
import os, zipfile
def pack(name, files):
    with zipfile.ZipFile(name + ".tmp", "w", zipfile.ZIP_DEFLATED) as z:
        for source, entry in files:
            z.write(source, entry)
    os.replace(name + ".tmp", name)
pack("stubs/epcwrapper/bin/opswat_epc.msi", [("stubs/epcwrapper/package.ini", "package.ini"),
     ("stubs/epcwrapper/bin/Debug/net48/epcwrapper.exe", "epcwrapper.exe")])
cleaner = "stubs/CacheCleaner/bin/Debug/net48/CacheCleaner.exe"
pack("stubs/CacheCleaner/bin/CacheCleaner.zip", [(cleaner, "CacheCleaner.exe"), (cleaner, "CacheCleanerGuard.exe"),
     ("stubs/gateway/files/postauthACC/acc.ver", "acc.ver")])
EOF
