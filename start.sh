#!/usr/bin/env bash
# Builds the site and starts it: the SQL Server stand-in (stubs/) on DATA_FILE, fastcgi-mono-server4 on src/
# and nginx on http://127.0.0.1:8080. Stays in the foreground; Ctrl-C stops all that it started.
# With a COMMAND, runs it once the site answers, then stops all and exits with the command's status.
# Usage: ./start.sh DATA_FILE [COMMAND ...]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
data=$(realpath "$1")
shift
run=$(mktemp -d)
stop() {
    rc=$?
    kill $(jobs -p) 2>/dev/null || true
    wait 2>/dev/null || true
    rm -rf "$run"
    exit $rc
}
trap stop EXIT
trap 'exit 130' INT TERM

dotnet build "$here/src" -nologo -v q
python3 "$here/stubs/sqlserver.py" 1433 "$data" &
fastcgi-mono-server4 /socket=tcp:127.0.0.1:9000 /applications=/:"$here/src" &
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $run;
    server {
        listen 127.0.0.1:8080;
        root $here/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
nginx -c "$run/nginx.conf" &
for i in $(seq 120); do
    curl -sf -o /dev/null "http://127.0.0.1:8080/ExcelHandler.ashx" && break
    [ "$i" -lt 120 ] || { echo "The site did not answer within 120 s" >&2; exit 1; }
    sleep 1
done
echo "Site up on http://127.0.0.1:8080/"
if [ $# -gt 0 ]; then "$@"; else wait; fi
