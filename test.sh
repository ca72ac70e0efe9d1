#!/usr/bin/env bash
# Installs what the build and the tests need, builds everything and runs all the tests, with the
# stand-in scenes service running and the windows shown on a virtual display (Xvfb).
set -e
cd "$(dirname "$0")"
packages="mono-complete libgdiplus libgtk-3-0 xvfb xdg-utils openssl curl ca-certificates"
if ! dpkg -s $packages > /dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages > /dev/null
fi
dotnet build SpacePortRhino7.slnx -nologo -v q
source stubs/scenes-service.sh
rm -rf "$SCENES_UPLOADS"
start_scenes_service
trap stop_scenes_service EXIT
xvfb-run -a dotnet test tests/SpacePortRhino7.Tests --no-build -nologo "$@"
