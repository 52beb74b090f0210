#!/usr/bin/env bash
# The payload of the SEM setup stand-in: the agent with IxvoTro, built from a copy of their sources at a
# newer version than SeltaVan's (so the agent it installs does not update again), zipped into
# stubs/SemSetup/obj/payload/TelbetroWebAgent.zip. The copy leaves the agent's own build untouched.
set -euo pipefail
cd "$(dirname "$0")/../.."
version=1.0.1.0
work=stubs/SemSetup/obj/payload
for p in SeltaVan IxvoTro stubs/CredentialManagement stubs/epcwrapperLib; do
  mkdir -p "$work/src/$p"
  find "$work/src/$p" -mindepth 1 -maxdepth 1 ! -name bin ! -name obj -exec rm -rf {} +
  tar -C "$p" --exclude=./bin --exclude=./obj -cf - . | tar -C "$work/src/$p" -xf -
done
dotnet build "$work/src/SeltaVan/SeltaVan.csproj" -nologo -v q -p:Version=$version
rm -f "$work/TelbetroWebAgent.zip"
cd "$work/src/SeltaVan/bin/Debug/net48"
python3 -m zipfile -c ../../../../../TelbetroWebAgent.zip *
