#!/usr/bin/env bash
# Stand-in for the Windows domain: provisions (once, outside the repo), starts and seeds a Samba AD
# domain controller on loopback, starts an SMTP sink that keeps every mail it receives, then runs
# the given command with the environment that points the app and the directory replacement at them.
#   stubs/samba/start.sh dotnet test ADGroupManagerWeb.slnx
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${ADGM_SAMBA_DIR:-/tmp/adgm-samba}
adminpass='Adm1n-Pass!2024'

packages="samba samba-ad-provision samba-dsdb-modules winbind ldap-utils python3-aiosmtpd openssl ca-certificates"
for pkg in $packages; do
    if ! dpkg -s "$pkg" >/dev/null 2>&1; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
        break
    fi
done

export LDAPTLS_REQCERT=never
# A change of the seed data provisions the domain anew.
stamp=$(sha1sum < "$here/seed.sh" | cut -c1-16)
if [ "$(cat "$dir/seeded" 2>/dev/null)" != "$stamp" ]; then
    pkill -f "samba: root process" || true
    pkill -f "$dir/" || true
    sleep 1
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
    echo "$stamp" > "$dir/seeded"
fi

mkdir -p "$dir/mail/new" "$dir/mail/cur" "$dir/mail/tmp"
if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$dir/mail" \
        >"$dir/smtp.log" 2>&1 < /dev/null &
    for _ in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && break; sleep 0.5; done
fi

# Twilio's API host name points at this machine, where stubs/twilio/server.py answers with a
# certificate made here; the bundle that the app trusts (SSL_CERT_FILE) adds its CA to the system's.
export ADGM_TWILIO_SID=AC00000000000000000000000000000001 ADGM_TWILIO_TOKEN=0123456789abcdef0123456789abcdef
export ADGM_SMS_OUTBOX="$dir/sms-outbox.jsonl" SSL_CERT_FILE="$dir/twilio/trusted.pem"
if [ ! -f "$dir/twilio/trusted.pem" ]; then
    mkdir -p "$dir/twilio" && cd "$dir/twilio"
    openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=ADGM test CA" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=api.twilio.com" 2>/dev/null
    printf 'subjectAltName=DNS:api.twilio.com\n' > san.ext
    openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out server.pem -days 3650 -extfile san.ext 2>/dev/null
    cat /etc/ssl/certs/ca-certificates.crt ca.pem > trusted.pem
    cd - >/dev/null
fi
grep -q "api.twilio.com" /etc/hosts || echo "127.0.0.1 api.twilio.com" >> /etc/hosts
if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
    setsid /usr/bin/python3 "$here/../twilio/server.py" "$ADGM_TWILIO_SID" "$ADGM_TWILIO_TOKEN" "$ADGM_SMS_OUTBOX" \
        "$dir/twilio/server.pem" "$dir/twilio/server.key" >"$dir/twilio.log" 2>&1 < /dev/null &
    for _ in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.5; done
fi

# The directory replacement reads these: the server, and the identity of contexts opened without
# credentials (on Windows the machine account gives it).
export ADGM_LDAP_SERVER=localhost
export ADGM_LDAP_USER='Administrator@example.test'
export ADGM_LDAP_PASSWORD="$adminpass"
export ADGM_MAIL_DIR="$dir/mail"

[ $# -gt 0 ] && exec "$@"
