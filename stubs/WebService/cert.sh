#!/bin/sh
# Makes the web service stand-in's self-signed certificate for 127.0.0.1 once for this user and has Mono trust it.
# It is kept where Mono's HttpListener takes a certificate from (the stand-in copies it to <port>.cer/.pvk there);
# Mono's TLS trusts the certificates in new-certs/Trust, named by their subject hash.
set -e
dir="${XDG_CONFIG_HOME:-$HOME/.config}/.mono"
[ -f "$dir/httplistener/127.0.0.1.pvk" ] && exit 0
mkdir -p "$dir/httplistener" "$dir/new-certs/Trust"
cd "$dir/httplistener"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=EveryRig web service stand-in/CN=127.0.0.1" \
    -addext subjectAltName=IP:127.0.0.1 -keyout 127.0.0.1.key -out 127.0.0.1.pem 2>/dev/null
openssl x509 -in 127.0.0.1.pem -outform DER -out 127.0.0.1.cer
cp 127.0.0.1.pem "../new-certs/Trust/$(openssl x509 -hash -noout -in 127.0.0.1.pem).0"
openssl rsa -in 127.0.0.1.key -outform PVK -pvk-none -out 127.0.0.1.pvk 2>/dev/null
