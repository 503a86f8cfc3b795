#!/usr/bin/env bash
# Starts the test ACME CA: Debian's pebble, with pebble-challtestsrv as the DNS server it asks, all on loopback.
# ACME directory https://localhost:14000/dir (management 15000); challtestsrv DNS 127.0.0.1:8053, management 8055.
# Its TLS certificate comes from a local CA under .run/pebble/, which is added to the system store so that every
# later process trusts it. Idempotent: installs, creates and starts only what is missing. Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
dir=.run/pebble
mkdir -p "$dir"

if ! command -v pebble >/dev/null || ! command -v openssl >/dev/null || ! command -v curl >/dev/null \
    || ! command -v update-ca-certificates >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq pebble openssl curl ca-certificates >/dev/null
fi

if [[ ! -f $dir/cert.pem ]]; then
    openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 3650 \
        -subj "/CN=Elvofen test CA" -keyout "$dir/ca.key" -out "$dir/ca.pem" 2>/dev/null
    openssl req -new -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -subj "/CN=localhost" \
        -keyout "$dir/key.pem" -out "$dir/cert.csr" 2>/dev/null
    openssl x509 -req -in "$dir/cert.csr" -CA "$dir/ca.pem" -CAkey "$dir/ca.key" -CAcreateserial -days 825 \
        -extfile <(printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n') \
        -out "$dir/cert.pem" 2>/dev/null
fi

# The system store is what .NET (and curl) read, so processes started after this trust pebble.
if ! cmp -s "$dir/ca.pem" /usr/local/share/ca-certificates/elvofen-test-ca.crt; then
    cp "$dir/ca.pem" /usr/local/share/ca-certificates/elvofen-test-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi

cat >"$dir/pebble-config.json" <<EOF
{
  "pebble": {
    "listenAddress": "127.0.0.1:14000",
    "managementListenAddress": "127.0.0.1:15000",
    "certificate": "$PWD/$dir/cert.pem",
    "privateKey": "$PWD/$dir/key.pem",
    "httpPort": 5002,
    "tlsPort": 5001,
    "ocspResponderURL": "",
    "externalAccountBindingRequired": false
  }
}
EOF

# Any answer from the management port means challtestsrv is up.
if ! curl -s -o /dev/null http://127.0.0.1:8055/; then
    setsid pebble-challtestsrv -http01 "" -https01 "" -tlsalpn01 "" -defaultIPv6 "" -dns01 127.0.0.1:8053 \
        -management 127.0.0.1:8055 >"$dir/challtestsrv.log" 2>&1 </dev/null &
fi
if ! curl -sf -o /dev/null https://localhost:14000/dir; then
    # A pebble started from another checkout serves a certificate this one doesn't trust.
    pkill -x pebble && sleep 1 || true
    PEBBLE_VA_NOSLEEP=1 setsid pebble -config "$dir/pebble-config.json" -dnsserver 127.0.0.1:8053 \
        >"$dir/pebble.log" 2>&1 </dev/null &
fi

for _ in $(seq 60); do
    curl -sf -o /dev/null https://localhost:14000/dir && exit 0
    sleep 0.5
done
echo "pebble did not answer at https://localhost:14000/dir; see $dir/pebble.log" >&2
exit 1
