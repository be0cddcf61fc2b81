#!/bin/sh
# Makes the web service stand-in's self-signed certificate for 127.0.0.1 once for this user and has Mono trust it.
# It is kept where Mono's HttpListener takes a certificate from (the stand-in copies it to <port>.cer/.pvk there);
# Mono's TLS trusts the certificates in new-certs/Trust, named by their subject hash.
set -e
# Mono reads the key's private values at their full length, and its TLS fails with a key where one is shorter (a
# private exponent of 255 of 256 bytes): the key is made until each has its full length, a kept one made again.
full() {
    openssl rsa -in "$1" -noout -text 2>/dev/null | awk '/^ /{gsub(/[ :]/, ""); v[f] = v[f] $0; next} {f = $1}
        END {m = v["modulus:"]; sub(/^(00)+/, "", m); if (m == "") exit 1
             for (k in v) {s = v[k]; sub(/^(00)+/, "", s)
                 if (length(s) * (k ~ /^(modulus|privateExponent):$/ ? 1 : 2) != length(m)) exit 1}}'
}
dir="${XDG_CONFIG_HOME:-$HOME/.config}/.mono"
[ -f "$dir/httplistener/127.0.0.1.pvk" ] && full "$dir/httplistener/127.0.0.1.key" && exit 0
mkdir -p "$dir/httplistener" "$dir/new-certs/Trust"
cd "$dir/httplistener"
while openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=EveryRig web service stand-in/CN=127.0.0.1" \
    -addext subjectAltName=IP:127.0.0.1 -keyout 127.0.0.1.key -out 127.0.0.1.pem 2>/dev/null && ! full 127.0.0.1.key
do :; done
openssl x509 -in 127.0.0.1.pem -outform DER -out 127.0.0.1.cer
cp 127.0.0.1.pem "../new-certs/Trust/$(openssl x509 -hash -noout -in 127.0.0.1.pem).0"
openssl rsa -in 127.0.0.1.key -outform PVK -pvk-none -out 127.0.0.1.pvk 2>/dev/null
