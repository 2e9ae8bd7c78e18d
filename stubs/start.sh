#!/usr/bin/env bash
# Starts the updater here, on the host stand-ins: builds the updater and the portal stand-in, fills
# the portal's folder (appcast, an unsigned installer of a newer version, the enabled features),
# starts the portal on localhost:8080 (HTTP) and localhost:8443 (HTTPS), seeds the registry file
# (environment, user id, cc-id, client certificate path, MachineGuid) and runs the updater in the
# run folder (default stubs/run, or $BELNEVAN_RUN_DIR) with stubs/bin on PATH until Ctrl+C.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${BELNEVAN_RUN_DIR:-$root/stubs/run}
subtenant=1001
mkdir -p "$run/portal" "$run/certificates"
run=$(cd "$run" && pwd)

dotnet build "$root/stubs/Portal" -o "$run/bin/portal" -v quiet -nologo
dotnet build "$root/001_BelneVanAdemAgentsUpdater" -o "$run/bin/updater" -v quiet -nologo

installer=GlobalProtect_Autonomous_DEM_x64_v6.4.0.msi
printf 'unsigned stand-in installer\n' > "$run/portal/$installer"
cat > "$run/portal/appcast.xml" <<XML
<?xml version="1.0" encoding="utf-8"?>
<rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
  <channel>
    <item>
      <sparkle:version>6.4.0</sparkle:version>
      <enclosure url="http://localhost:8080/$installer" checksum="$(sha256sum "$run/portal/$installer" | cut -d' ' -f1)" />
    </item>
  </channel>
</rss>
XML
echo '{"enabledFeatures":["adem","self-service"]}' > "$run/portal/features.json"

rm -f "$run/certificates/cc-id"
dotnet "$run/bin/portal/BelneVan.Stubs.Portal.dll" "$run/portal" "$run/certificates" "$subtenant" 8080 8443 &
portal=$!
trap 'kill $portal 2>/dev/null || true' EXIT
for _ in $(seq 100); do [ -s "$run/certificates/cc-id" ] && break; sleep 0.1; done

cat > "$run/registry.json" <<JSON
{
  "HKEY_LOCAL_MACHINE": {
    "SOFTWARE\\\\BelneVan\\\\Prisma Access Agent\\\\DEM": {
      "agent-status": "enable",
      "prisma-access-environment": "prod",
      "user-id": "$subtenant:jdoe@example.com",
      "cc-id": "$(cat "$run/certificates/cc-id")"
    },
    "SOFTWARE\\\\BelneVan\\\\DEM\\\\Config": {
      "PrismaAccessAgentClientCertificateFilePath": "$run/certificates/client.pfx"
    },
    "SOFTWARE\\\\Microsoft\\\\Cryptography": {
      "MachineGuid": "$(cat /proc/sys/kernel/random/uuid)"
    }
  }
}
JSON

cd "$run"
ln -sf "$root/stubs/bin/EProxy.exe" "$root/stubs/bin/DEMBios.exe" .
export BELNEVAN_REGISTRY_FILE="$run/registry.json" PATH="$root/stubs/bin:$PATH"
dotnet "$run/bin/updater/BelneVan.Adem.Agents.Updater.dll"
