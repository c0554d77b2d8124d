#!/bin/bash
# Stops the Subversion server that start.sh started in WORK_FOLDER.
# usage: stop.sh WORK_FOLDER
set -euo pipefail

if [ $# -ne 1 ]; then
    echo "usage: $0 WORK_FOLDER" >&2
    exit 2
fi

work=$(cd "$1" && pwd)
pid_file="$work/httpd.pid"
[ -s "$pid_file" ] || exit 0
pid=$(cat "$pid_file")

/usr/sbin/apache2 -f "$work/httpd.conf" -k stop

for _ in $(seq 1 50); do
    kill -0 "$pid" 2>/dev/null || exit 0
    sleep 0.1
done

echo "apache2 ($pid) did not stop" >&2
exit 1
