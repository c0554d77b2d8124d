#!/bin/bash
# Runs a real Subversion server for tests: Debian's apache2 with mod_dav_svn, on loopback only,
# with its own config, password file, pid and log files under a work folder.
# Needs: apt-get install -y apache2 libapache2-mod-svn subversion apache2-utils
#
# usage: start.sh SOURCE_FOLDER PORT WORK_FOLDER [USER PASSWORD]
#   The files of SOURCE_FOLDER become trunk of a new repository with trunk, branches and tags.
#   The repository is served at http://127.0.0.1:PORT/ with basic auth (default user svnuser,
#   password svnpass) on every request; the last line printed is SVN_URL=<that address>.
#   Stop it with stop.sh WORK_FOLDER.
set -euo pipefail

if [ $# -ne 3 ] && [ $# -ne 5 ]; then
    echo "usage: $0 SOURCE_FOLDER PORT WORK_FOLDER [USER PASSWORD]" >&2
    exit 2
fi

source_folder=$(cd "$1" && pwd)
port=$2
mkdir -p "$3"
work=$(cd "$3" && pwd)
user=${4:-svnuser}
password=${5:-svnpass}
modules=/usr/lib/apache2/modules

for tool in svnadmin svn htpasswd /usr/sbin/apache2 "$modules/mod_dav_svn.so"; do
    if ! command -v "$tool" >/dev/null && [ ! -e "$tool" ]; then
        echo "$tool is missing: apt-get install -y apache2 libapache2-mod-svn subversion apache2-utils" >&2
        exit 1
    fi
done

repository="$work/repository"
svn_options=(--non-interactive --quiet --config-dir "$work/svn-config")
svnadmin create "$repository"
svn import "${svn_options[@]}" -m "Import" "$source_folder" "file://$repository/trunk"
svn mkdir "${svn_options[@]}" -m "Branches and tags" "file://$repository/branches" "file://$repository/tags"

htpasswd -bc "$work/htpasswd" "$user" "$password" 2>/dev/null

run_as=""
if [ "$(id -u)" -eq 0 ]; then
    # apache2 started by root serves as www-data, which must read the repository and its locks.
    chmod 755 "$work"
    chown -R www-data:www-data "$repository"
    run_as=$'User www-data\nGroup www-data'
fi

cat > "$work/httpd.conf" <<CONF
ServerRoot "$work"
ServerName 127.0.0.1
Listen 127.0.0.1:$port
PidFile "$work/httpd.pid"
DefaultRuntimeDir "$work"
ErrorLog "$work/error.log"
LogLevel warn
LogFormat "%h %u \"%r\" %>s %b" common
CustomLog "$work/access.log" common
$run_as

LoadModule mpm_event_module $modules/mod_mpm_event.so
LoadModule authn_core_module $modules/mod_authn_core.so
LoadModule authn_file_module $modules/mod_authn_file.so
LoadModule authz_core_module $modules/mod_authz_core.so
LoadModule authz_user_module $modules/mod_authz_user.so
LoadModule auth_basic_module $modules/mod_auth_basic.so
LoadModule dav_module $modules/mod_dav.so
LoadModule dav_svn_module $modules/mod_dav_svn.so

<Location />
    DAV svn
    SVNPath "$repository"
    AuthType Basic
    AuthName "Subversion"
    AuthBasicProvider file
    AuthUserFile "$work/htpasswd"
    Require valid-user
</Location>
CONF

/usr/sbin/apache2 -f "$work/httpd.conf" -k start

for _ in $(seq 1 50); do
    if [ -s "$work/httpd.pid" ] && (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "SVN_URL=http://127.0.0.1:$port/"
        exit 0
    fi
    sleep 0.1
done

echo "apache2 did not start on 127.0.0.1:$port; see $work/error.log:" >&2
cat "$work/error.log" >&2 || true
exit 1
