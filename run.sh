#!/usr/bin/env bash
# Builds everything, then starts the backend stand-in server, fastcgi-mono-server4 with the front-tier site
# and the backend's ASMX face (/backend), and nginx in front of both, all on 127.0.0.1.
#   ./run.sh start   prints the addresses and runs until stopped (Ctrl-C)
#   ./run.sh test    runs the tests against what it started
# Everything it started is stopped when it ends. Ports: WEB_PORT (8080), BACKEND_PORT (8082), FASTCGI_PORT (9001).
set -euo pipefail
cd "$(dirname "$0")"
mode=${1:-start}
WEB_PORT=${WEB_PORT:-8080}
BACKEND_PORT=${BACKEND_PORT:-8082}
FASTCGI_PORT=${FASTCGI_PORT:-9001}
out=$PWD/out

dotnet build TaldaVia.slnx -nologo -v q -clp:ErrorsOnly

# The configuration files name the default ports.
ports() { sed -i "s/127.0.0.1:8082/127.0.0.1:$BACKEND_PORT/g; s/127.0.0.1:8080/127.0.0.1:$WEB_PORT/g" "$@"; }

rm -rf "$out/site" "$out/backend" "$out/nginx"
mkdir -p "$out/site/bin" "$out/backend/bin" "$out/nginx"
cp Alrero.TaldaVia.ServiceWEB/TaldaVia.asmx Alrero.TaldaVia.ServiceWEB/TaldaVia.svc Alrero.TaldaVia.ServiceWEB/Web.config "$out/site/"
cp "$out"/bin/Alrero.*.dll "$out/bin/WcfActivation.dll" "$out/site/bin/"
cp Alrero.TaldaVia.ServiceWEB/TaldaVia.asmx stubs/BackendSite/Web.config "$out/backend/"
cp "$out"/bin/Alrero.*.dll "$out/bin/TaldaViaBackend.exe" "$out/bin/TaldaViaBackend.xml" "$out/backend/bin/"
ports "$out/site/Web.config" "$out/bin/Alrero.TaldaVia.Tests.dll.config" "$out/bin/Asmx.config"

cat > "$out/nginx/nginx.conf" <<EOF
daemon off;
pid $out/nginx/nginx.pid;
error_log $out/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $out/nginx/body;
  fastcgi_temp_path $out/nginx/fastcgi;
  proxy_temp_path $out/nginx/proxy;
  uwsgi_temp_path $out/nginx/uwsgi;
  scgi_temp_path $out/nginx/scgi;
  server {
    listen 127.0.0.1:$WEB_PORT;
    root $out/site;
    location /backend/ { root $out; include $out/nginx/fastcgi.conf; }
    location / { include $out/nginx/fastcgi.conf; }
  }
}
EOF
cat > "$out/nginx/fastcgi.conf" <<EOF
include /etc/nginx/fastcgi_params;
fastcgi_param PATH_INFO "";
fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
EOF

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null' EXIT
trap 'exit 130' INT TERM
mono "$out/bin/TaldaViaBackend.exe" "http://127.0.0.1:$BACKEND_PORT/TaldaVia.svc" > "$out/backend.log" 2>&1 & pids+=($!)
fastcgi-mono-server4 "/applications=/:$out/site/,/backend:$out/backend/" "/socket=tcp:127.0.0.1:$FASTCGI_PORT" > "$out/fastcgi.log" 2>&1 & pids+=($!)
nginx -c "$out/nginx/nginx.conf" & pids+=($!)

# Ready when each service answers with its WSDL (the first request of each site compiles it).
for url in "http://127.0.0.1:$BACKEND_PORT/TaldaVia.svc?wsdl" "http://127.0.0.1:$WEB_PORT/TaldaVia.asmx?wsdl" \
           "http://127.0.0.1:$WEB_PORT/TaldaVia.svc?wsdl" "http://127.0.0.1:$WEB_PORT/backend/TaldaVia.asmx?wsdl"; do
  for i in $(seq 120); do curl -sf -o /dev/null "$url" && break; sleep 1; done
  curl -sf -o /dev/null "$url" || { echo "no answer from $url; see $out/*.log" >&2; exit 1; }
done

if [ "$mode" = test ]; then
  mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$out/bin/Alrero.TaldaVia.Tests.dll"
else
  echo "Front tier: http://127.0.0.1:$WEB_PORT/TaldaVia.asmx and http://127.0.0.1:$WEB_PORT/TaldaVia.svc"
  echo "Backend stand-in: http://127.0.0.1:$BACKEND_PORT/TaldaVia.svc (WCF) and http://127.0.0.1:$WEB_PORT/backend/TaldaVia.asmx (ASMX)"
  echo "Stop with Ctrl-C."
  wait
fi
