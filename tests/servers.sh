#!/usr/bin/env bash
# Starts the servers the tests talk to, on this machine only: Dovecot (IMAP 10143, IMAPS 10993,
# POP3 10110, POP3S 10995 on 127.0.0.1; the same ports on 127.0.0.2 demand a client certificate),
# tinyproxy (127.0.0.1:18888, CONNECT to the Dovecot ports) and, once built, the sign-in stand-in
# (127.0.0.1:18443, client "example-client" with secret "example-secret"). Users, maildirs and
# certificates are made anew under $MAIL_TEST_ROOT; each user's password is "pass-<user>".
set -euo pipefail
root=${MAIL_TEST_ROOT:-/tmp/belvenex-mail}
here=$(cd "$(dirname "$0")" && pwd)
for pid in base/master.pid tinyproxy.pid signin.pid; do
  [ -f "$root/$pid" ] && kill "$(cat "$root/$pid")" 2>/dev/null && sleep 0.5 || true
done
rm -rf "$root"; mkdir -p "$root/base" "$root/state" "$root/mail"
cd "$root"

ssl() { openssl "$@" >/dev/null 2>&1; }
ssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout server.key -out server.pem
ssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Test Client CA" -keyout ca.key -out ca.pem
ssl req -newkey rsa:2048 -nodes -subj /CN=cert -keyout client.key -out client.csr
ssl x509 -req -in client.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -out client.pem
# The sign-in stand-in's certificate for login.microsoftonline.com, under a CA that Mono trusts in the tests' home.
ssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Sign-in Test CA" -keyout signin-ca.key -out signin-ca.pem
ssl req -newkey rsa:2048 -nodes -subj /CN=login.microsoftonline.com -keyout signin.key -out signin.csr
printf 'subjectAltName=DNS:login.microsoftonline.com\nextendedKeyUsage=serverAuth\n' > signin.ext
ssl x509 -req -in signin.csr -CA signin-ca.pem -CAkey signin-ca.key -CAcreateserial -days 30 -extfile signin.ext -out signin.pem
ssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in signin.pem -inkey signin.key -passout pass:signin -out signin.pfx
mkdir -p home; HOME="$root/home" cert-sync --quiet --user signin-ca.pem
ssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in client.pem -inkey client.key -passout pass:pfx-pass -out client.pfx

for user in imap pop3 tls cert proxy filters watcher example; do
  echo "$user:{PLAIN}pass-$user" >> users-127.0.0.1-
  mkdir -p "mail/$user/Maildir/new" "mail/$user/Maildir/cur" "mail/$user/Maildir/tmp"
done
# 127.0.0.2 knows its users only behind a verified client certificate.
cp users-127.0.0.1- users-127.0.0.1-valid; cp users-127.0.0.1- users-127.0.0.2-valid
chmod -R a+rwX mail; chmod a+r users-* server.key

cat > dovecot.conf <<CONF
base_dir = $root/base
state_dir = $root/state
log_path = $root/dovecot.log
protocols = imap pop3
listen = 127.0.0.1, 127.0.0.2
default_login_user = dovenull
default_internal_user = dovecot
first_valid_uid = 1
first_valid_gid = 1
mail_uid = dovecot
mail_gid = dovecot
mail_location = maildir:~/Maildir
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_failure_delay = 0
ssl = yes
ssl_cert = <$root/server.pem
ssl_key = <$root/server.key
ssl_ca = <$root/ca.pem
ssl_require_crl = no
ssl_cert_username_field = commonName
passdb {
  driver = passwd-file
  args = $root/users-%{lip}-%{cert}
}
userdb {
  driver = static
  args = home=$root/mail/%u
}
service imap-login {
  inet_listener imap {
    port = 10143
  }
  inet_listener imaps {
    port = 10993
    ssl = yes
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 10110
  }
  inet_listener pop3s {
    port = 10995
    ssl = yes
  }
}
local 127.0.0.2 {
  ssl_verify_client_cert = yes
}
CONF
dovecot -c "$root/dovecot.conf"

cat > tinyproxy.conf <<CONF
Port 18888
Listen 127.0.0.1
PidFile "$root/tinyproxy.pid"
LogFile "$root/tinyproxy.log"
Allow 127.0.0.1
ConnectPort 10143
ConnectPort 10993
ConnectPort 10110
ConnectPort 10995
CONF
tinyproxy -c "$root/tinyproxy.conf"
dotnet build "$here/../stubs/SignIn/SignIn.csproj" >/dev/null
mono "$here/../stubs/SignIn/bin/Debug/net48/SignIn.exe" 18443 signin.pfx signin example-client example-secret > signin.log 2>&1 &
echo $! > signin.pid
for port in 10143 10993 10110 10995 18888 18443; do
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done
