#!/usr/bin/env bash
# Stand-in for the SyreTo builds feed (the real one is not in the repository): writes a feed
# folder that InstallerManager reads through SYRETO_BUILDS_FEED, either as the folder itself or
# served by `python3 -m http.server --bind 127.0.0.1 --directory <feed-dir> <port>`.
#   builds.json                       catalog of install packages (newest build wins)
#   SyreTo-<version>.zip              install package: App/ and Installer/, extracted into the install root
#   app-bundle.zip(.sha256/.version)  update bundle for <root>/App
#   installer-bundle.zip(...)         update bundle for <root>/Installer
# App/SyreTo.exe is the stand-in app from stubs/app; beside it the real migration manager (published
# from 003, run with dotnet) and its stand-in launcher App/SyreTo.DatabaseMigrationManager.exe;
# Installer/ is the built installer, if built.
# Usage: stubs/make-feed.sh <feed-dir> [version]
set -euo pipefail
feed=$(realpath -m "$1"); version=${2:-1.0.0}
here=$(cd "$(dirname "$0")" && pwd)
installer_bin="$here/../SyreTo.Installer/bin/Debug/net48"
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT
mkdir -p "$feed" "$work/pkg/App" "$work/pkg/Installer"

mcs -nologo -out:"$work/pkg/App/SyreTo.exe" -r:System.Core "$here/app/SyreTo.cs"
rid=$(dotnet --info | awk '/RID:/ { print $2; exit }')   # this machine's native libraries only
dotnet publish "$here/../SyreTo.DatabaseMigrationManager/SyreTo.DatabaseMigrationManager.csproj" -c Debug -r "$rid" \
  --self-contained false -p:UseAppHost=false -o "$work/pkg/App" --nologo -v q >&2
mcs -nologo -out:"$work/pkg/App/SyreTo.DatabaseMigrationManager.exe" -r:System.Core "$here/app/MigrationManagerLauncher.cs"
if [ -d "$installer_bin" ]; then cp "$installer_bin"/*.exe "$installer_bin"/*.dll "$installer_bin"/*.config "$work/pkg/Installer/"; fi
echo "$version" > "$work/pkg/App/VERSION"; echo "$version" > "$work/pkg/Installer/VERSION"

for part in App Installer; do
  bundle=$(echo "$part" | tr 'A-Z' 'a-z')-bundle.zip
  rm -f "$feed/$bundle"
  (cd "$work/pkg/$part" && zip -qr "$feed/$bundle" .)
  sha256sum "$feed/$bundle" | cut -d' ' -f1 > "$feed/$bundle.sha256"
  echo "$version" > "$feed/$bundle.version"
  # The installed copy records which bundle it came from, so the update check sees it as current.
  cp "$feed/$bundle.sha256" "$feed/$bundle.version" "$work/pkg/$part/"
done

package="SyreTo-$version.zip"
rm -f "$feed/$package"
(cd "$work/pkg" && zip -qr "$feed/$package" .)
sha=$(sha256sum "$feed/$package" | cut -d' ' -f1)
cat > "$feed/builds.json" <<JSON
[ { "Zip": "$package", "Sha256": "$sha", "Datetime": "$(date -u +%Y-%m-%dT%H:%M:%SZ)", "Commit": "local", "Summary": "SyreTo $version (stand-in build)" } ]
JSON
echo "feed $feed: $package sha256 $sha"
