#!/usr/bin/env bash
# The test domain controller: a Samba Active Directory domain controller (Debian's samba-ad-dc) for
# realm CORP.EXAMPLE (NetBIOS name CORP) on loopback. It stands in for the real Active Directory host
# that both programs are made for; it is not part of the programs.
# Usage: scripts/test-dc.sh start|stop
set -eu
dir=${TEST_DC_DIR:-/tmp/corp-example-dc}
password=${TEST_DC_PASSWORD:-Passw0rd.Test1}

case "${1:-}" in
start)
    "$0" stop
    rm -rf "$dir"
    mkdir -p "$dir"
    samba-tool domain provision --realm=CORP.EXAMPLE --domain=CORP --server-role=dc --dns-backend=NONE \
        --adminpass="$password" --targetdir="$dir" --option="interfaces = lo" \
        --option="bind interfaces only = yes" > "$dir/provision.log" 2>&1
    sed -i 's/^\[global\]$/[global]\n\tldap server require strong auth = no/' "$dir/etc/smb.conf"
    samba -s "$dir/etc/smb.conf" --foreground --no-process-group > "$dir/samba.log" 2>&1 &
    echo $! > "$dir/samba.pid"
    for _ in $(seq 60); do
        if ldapsearch -x -H ldap://127.0.0.1 -D 'CORP\Administrator' -w "$password" \
            -b DC=corp,DC=example -s base dn > /dev/null 2>&1; then
            echo "test domain controller answers on ldap://127.0.0.1 (DC=corp,DC=example)"
            exit 0
        fi
        sleep 1
    done
    echo "test domain controller did not answer; see $dir/samba.log" >&2
    exit 1
    ;;
stop)
    if [ -f "$dir/samba.pid" ]; then
        pid=$(cat "$dir/samba.pid")
        kill "$pid" 2> /dev/null || true
        while kill -0 "$pid" 2> /dev/null; do sleep 0.2; done
        rm -f "$dir/samba.pid"
    fi
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
