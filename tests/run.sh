#!/usr/bin/env bash
# Starts Azurite, which stands in for Azure Storage, on 127.0.0.1 and runs the tests against it
cd "$(dirname "$0")"
npm install --no-save --prefix . azurite@3.37.0 || exit 1
node_modules/.bin/azurite-blob --silent --inMemoryPersistence --blobHost 127.0.0.1 >/dev/null 2>&1 &
azurite=$!
# Azurite 3.37 stays alive after one SIGTERM
trap 'kill -9 $azurite' EXIT
for i in {1..60}; do (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && break; sleep 1; done
dotnet test UpdateRepository.Tests
