#!/bin/sh
# Stand-in for the directory (Active Directory) that holds service connection points: starts a
# private OpenLDAP server on 127.0.0.1 with the base dc=atlas,dc=test, its administrator
# cn=admin,dc=atlas,dc=test (password secret) and the schema beside this script.
#   start.sh <folder> <port>    writes <folder>/slapd.pid; stop with kill $(cat <folder>/slapd.pid)
set -e
dir=$1
port=$2
here=$(cd "$(dirname "$0")" && pwd)
slapd=/usr/sbin/slapd
# A server that an earlier run left on the port is stopped first.
[ -s "$dir/slapd.pid" ] && kill "$(cat "$dir/slapd.pid")" 2>/dev/null && sleep 0.5 || true
rm -rf "$dir" && mkdir -p "$dir/db"
cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include $here/serviceConnectionPoint.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=atlas,dc=test"
rootdn "cn=admin,dc=atlas,dc=test"
rootpw secret
directory $dir/db
CONF
printf 'dn: dc=atlas,dc=test\nobjectClass: dcObject\nobjectClass: organization\ndc: atlas\no: atlas\n' | /usr/sbin/slapadd -f "$dir/slapd.conf" 2>/dev/null
$slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
for i in $(seq 50); do [ -s "$dir/slapd.pid" ] && exit 0; sleep 0.1; done
echo "slapd did not start" >&2
exit 1
