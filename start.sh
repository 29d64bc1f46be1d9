#!/usr/bin/env bash
# Starts the cache node on this machine: each module site and the service site under
# fastcgi-mono-server4, one nginx in front of them and of a static origin, and the geo and
# key-value stand-in. Build first (dotnet build CacheNode.slnx). Ctrl-C stops everything it started.
set -eu
root=$(cd "$(dirname "$0")" && pwd)
run=${RUN_FOLDER:-$root/run}
service_port=${SERVICE_PORT:-8080}
validation_port=${VALIDATION_PORT:-8081}
debug_port=${DEBUG_PORT:-8082}
origin_port=${ORIGIN_PORT:-8083}
fastcgi_port=${FASTCGI_PORT:-9081}
debug_enabled=${DEBUG_MODULE_ENABLED:-True}

key="$run/registry/LocalMachine/software/microsoft/delivery optimization in-network cache"
mkdir -p "$key" "$run/logs" "$run/content" "$run/nginx"
[ -e "$run/content/sample.bin" ] || head -c 4096 /dev/urandom > "$run/content/sample.bin"
cat > "$key/values.xml" <<XML
<values>
<value name="LogFolderPath" type="string">$run/logs</value>
<value name="IsDoincDebugModuleEnabled" type="string">$debug_enabled</value>
<value name="Environment" type="string">ONEBOX</value>
<value name="CacheNodeId" type="string">${CACHE_NODE_ID:-onebox-node-1}</value>
<value name="CustomerId" type="string">${CUSTOMER_ID:-onebox-customer}</value>
<value name="CustomerKey" type="string">${CUSTOMER_KEY:-onebox-key}</value>
<value name="XCid" type="string">${XCID:-onebox-xcid}</value>
</values>
XML
export MONO_REGISTRY_PATH=$run/registry TZDIR=$root/tz

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM

sites=""
site() { # name, web root, listen port, fastcgi port
	fastcgi-mono-server4 /applications=/:"$2" /socket=tcp:127.0.0.1:"$4" > "$run/$1.out" 2>&1 &
	pids+=($!)
	sites="$sites
	server { listen 127.0.0.1:$3; location / { fastcgi_pass 127.0.0.1:$4; include /etc/nginx/fastcgi_params; fastcgi_param PATH_INFO \"\"; fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; fastcgi_param HTTP_HOST \$http_host; } }"
}
[ -e "$run/geo-keyvalue.json" ] || cp "$root/stubs/GeoKeyValueService/geo-keyvalue.json" "$run/"
mono "$root/stubs/GeoKeyValueService/bin/Debug/net48/GeoKeyValueService.exe" "$run/geo-keyvalue.json" > "$run/geo-keyvalue.out" 2>&1 &
pids+=($!)
# The service refreshes its settings as soon as it starts, so the geo service answers first.
for _ in $(seq 50); do (exec 3<> /dev/tcp/127.0.0.1/10080) 2> /dev/null && break; sleep 0.2; done

site validation "$root/005_MsJalrenorDoIncCacheNodeDoincVal" "$validation_port" "$fastcgi_port"
site debug "$root/004_MsJalrenorDoIncCacheNodeDoincDeb" "$debug_port" $((fastcgi_port + 1))
site service "$root/003_Ms" "$service_port" $((fastcgi_port + 2))

cat > "$run/nginx/nginx.conf" <<CONF
daemon off;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
	access_log $run/nginx/access.log;
	client_body_temp_path $run/nginx; proxy_temp_path $run/nginx; fastcgi_temp_path $run/nginx; uwsgi_temp_path $run/nginx; scgi_temp_path $run/nginx;
	server { listen 127.0.0.1:$origin_port; root $run/content; }
	$sites
}
CONF
nginx -c "$run/nginx/nginx.conf" &
pids+=($!)

echo "service:           http://localhost:$service_port/summary  http://localhost:$service_port/log"
echo "settings:          $run/geo-keyvalue.json  (served at http://localhost:10080/geo/)"
echo "origin:            http://localhost:$origin_port/  (files in $run/content)"
echo "validation module: http://localhost:$validation_port/  (send Host: localhost:$origin_port)"
echo "debug module:      http://localhost:$debug_port/"
echo "logs and summaries: $run/logs"
wait
