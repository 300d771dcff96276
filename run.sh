#!/usr/bin/env bash
# Builds AutoAPI and starts the SQL Server stand-in, the FastCGI host and nginx on http://127.0.0.1:8080/.
# "bash run.sh" keeps them up until it is stopped; "bash run.sh test" runs the tests against them, then stops them.
set -e
cd "$(dirname "$0")"
export MSBUILDDISABLENODEREUSE=1 UseSharedCompilation=false DOTNET_CLI_USE_MSBUILD_SERVER=0
dotnet build src -v q -nologo
dotnet build stubs/SqlServer -v q -nologo

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll & pids+=($!)
fastcgi-mono-server4 /applications=/:"$PWD/web" /socket=tcp:127.0.0.1:9000 & pids+=($!)
nginx -c "$PWD/web/nginx.conf" -p "$PWD/web" & pids+=($!)

for i in $(seq 60); do
	curl -sf -o /dev/null http://127.0.0.1:8080/ && break
	sleep 1
done
echo "AutoAPI is up on http://127.0.0.1:8080/"

if [ "$1" = test ]; then
	dotnet test tests -nologo
else
	wait
fi
