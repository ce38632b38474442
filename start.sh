#!/usr/bin/env bash
# Builds, then runs the ElroRex service on this machine against the SecureWall API stand-in (stubs/SecureWallApi)
# until Ctrl+C. Writes an example customer.json, the installer's file, when the data folder has none.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ElroRex.slnx
data=/usr/share/ElroRex
mkdir -p "$data"
[ -f "$data/customer.json" ] || cat > "$data/customer.json" <<'JSON'
{"company_name": "Example Dental", "registered_email": "it@example.com", "website_url": "https://example.com", "phone_number": "+1 555 0100"}
JSON
port=${WALL_PORT:-5443}
pem=$PWD/stubs/SecureWallApi/bin/securewall.pem
rm -f "$pem"
dotnet stubs/SecureWallApi/bin/Debug/net10.0/SecureWallApi.dll --Port="$port" --CertificatePem="$pem" &
api=$!
trap 'kill $api 2>/dev/null' EXIT
until [ -s "$pem" ] && curl -s --cacert "$pem" -o /dev/null "https://127.0.0.1:$port/admin/devices"; do sleep 0.3; done
SSL_CERT_FILE=$pem dotnet src/ElroRex.Service/bin/Debug/net10.0/ElroRex.Service.dll --Wall:ApiUrl="https://127.0.0.1:$port/api"
