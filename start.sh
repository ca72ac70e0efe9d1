#!/usr/bin/env bash
# Starts the plug-in in the stand-in Rhino host, beside the stand-in scenes service:
#   ./start.sh [model.json [command ...]]
# Without a model it opens a copy of the sample model (in .work/sample); without commands it runs ValvavexExport.
set -e
cd "$(dirname "$0")"
dotnet build SpacePortRhino7.slnx -nologo -v q > .build.log || { cat .build.log; exit 1; }
source stubs/scenes-service.sh
start_scenes_service
trap stop_scenes_service EXIT
if [ $# -eq 0 ]; then
  mkdir -p .work/sample && cp -n stubs/sample/* .work/sample/
  set -- .work/sample/sample_model.json
fi
[ $# -gt 1 ] || set -- "$1" ValvavexExport
host=(mono stubs/RhinoHost/bin/Debug/net48/RhinoHost.exe src/bin/Debug/net48/SpacePortRhino7.dll "$@")
if [ -n "$DISPLAY" ]; then "${host[@]}"; else xvfb-run -a "${host[@]}"; fi
