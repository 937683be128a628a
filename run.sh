#!/usr/bin/env bash
# Starts stubs/ExternalHosts on 127.0.0.1:5199 and the API on 127.0.0.1:5080.
set -e
cd "$(dirname "$0")"
command -v chromium >/dev/null || { apt-get update && apt-get install -y chromium; }
dotnet build stubs/ExternalHosts -v q
dotnet build src -v q
dotnet stubs/ExternalHosts/bin/Debug/net10.0/ExternalHosts.dll --urls http://127.0.0.1:5199 &
trap 'kill $!' EXIT
cd src
dotnet bin/Debug/net10.0/BookingAPI.dll --urls http://127.0.0.1:5080
