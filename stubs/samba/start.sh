#!/usr/bin/env bash
# Stand-in for the Windows domain: provisions (once, outside the repo), starts and seeds a Samba AD
# domain controller on loopback, starts an SMTP sink that keeps every mail it receives, then runs
# the given command with the environment that points the app and the directory replacement at them.
#   stubs/samba/start.sh dotnet test ADGroupManagerWeb.slnx
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${ADGM_SAMBA_DIR:-/tmp/adgm-samba}
adminpass='Adm1n-Pass!2024'

for pkg in samba ldap-utils python3-aiosmtpd; do
    if ! dpkg -s "$pkg" >/dev/null 2>&1; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq samba ldap-utils python3-aiosmtpd >/dev/null
        break
    fi
done

export LDAPTLS_REQCERT=never
if [ ! -f "$dir/etc/smb.conf" ]; then
    rm -rf "$dir"; mkdir -p "$dir"
    samba-tool domain provision --realm=EXAMPLE.TEST --domain=EXAMPLE --server-role=dc \
        --dns-backend=NONE --adminpass="$adminpass" --targetdir="$dir" --host-name=dc1 \
        --option="interfaces=lo" --option="bind interfaces only=yes" >"$dir/provision.log" 2>&1
fi

ldaps_up() { ldapsearch -LLL -H ldaps://127.0.0.1 -x -b "" -s base defaultNamingContext >/dev/null 2>&1; }
if ! ldaps_up; then
    setsid samba -i -M single -s "$dir/etc/smb.conf" >"$dir/samba.log" 2>&1 < /dev/null &
    for _ in $(seq 1 120); do ldaps_up && break; sleep 1; done
    ldaps_up || { echo "Samba did not answer on LDAPS"; tail -20 "$dir/samba.log"; exit 1; }
fi

if [ ! -f "$dir/seeded" ]; then
    bash "$here/seed.sh" "$dir/etc/smb.conf" "$adminpass"
    touch "$dir/seeded"
fi

mkdir -p "$dir/mail/new" "$dir/mail/cur" "$dir/mail/tmp"
if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$dir/mail" \
        >"$dir/smtp.log" 2>&1 < /dev/null &
    for _ in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && break; sleep 0.5; done
fi

# The directory replacement reads these: the server, and the identity of contexts opened without
# credentials (on Windows the machine account gives it).
export ADGM_LDAP_SERVER=localhost
export ADGM_LDAP_USER='Administrator@example.test'
export ADGM_LDAP_PASSWORD="$adminpass"
export ADGM_MAIL_DIR="$dir/mail"

[ $# -gt 0 ] && exec "$@"
