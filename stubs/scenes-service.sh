# Starts and stops the stand-in scenes service (stubs/ScenesService) on 127.0.0.1:8443, with a new
# certificate for localhost and demo.localhost that Mono trusts. Source it, then call
# start_scenes_service and stop_scenes_service. The service must be built first. Each certificate gets
# a subject of its own, so that Mono never takes an earlier one of the same name when it checks the chain.
STUBS_DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
WORK_DIR="$STUBS_DIR/../.work"
export SF_BASE_URL=https://localhost:8443 SF_URL=localhost:8443 SCENES_UPLOADS="$WORK_DIR/uploads"

start_scenes_service() {
  mkdir -p "$WORK_DIR"
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/O=ValvaVex stand-in $(date +%s%N)/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,DNS:demo.localhost,IP:127.0.0.1" \
    -keyout "$WORK_DIR/key.pem" -out "$WORK_DIR/cert.pem" 2>/dev/null
  cert-sync --user "$WORK_DIR/cert.pem" >/dev/null
  grep -q '[[:space:]]demo\.localhost' /etc/hosts || echo '127.0.0.1 demo.localhost' >> /etc/hosts
  dotnet "$STUBS_DIR/ScenesService/bin/Debug/net10.0/ScenesService.dll" --cert "$WORK_DIR/cert.pem" \
    --key "$WORK_DIR/key.pem" --uploads "$SCENES_UPLOADS" > "$WORK_DIR/scenes-service.log" 2>&1 &
  SCENES_SERVICE_PID=$!
  for _ in $(seq 1 120); do
    curl -sk -o /dev/null https://localhost:8443/ && return 0
    sleep 0.5
  done
  echo "The stand-in scenes service did not start:"; cat "$WORK_DIR/scenes-service.log"; return 1
}

stop_scenes_service() {
  kill "$SCENES_SERVICE_PID" 2>/dev/null; wait "$SCENES_SERVICE_PID" 2>/dev/null || true
}
