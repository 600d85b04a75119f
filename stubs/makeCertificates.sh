#!/usr/bin/env bash
# Makes a throwaway CA and a server certificate for the download hosts' stand-in (downloadHost)
# and trusts the CA for Mono in the given HOME. Nothing it makes is committed.
#   bash stubs/makeCertificates.sh <folder> <home>
# writes <folder>/ca.pem and <folder>/server.pfx (empty password).
set -euo pipefail
folder=$1
mkdir -p "$folder" "$2"
cd "$folder"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=downloadHost test CA" \
  -keyout ca.key -out ca.pem 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
printf 'subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:cdn.npmmirror.com,DNS:r.cnpmjs.org,DNS:github.com,DNS:release-assets.githubusercontent.com,DNS:downloads.sourceforge.net\nextendedKeyUsage=serverAuth\n' > server.ext
openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 \
  -extfile server.ext -out server.pem 2>/dev/null
# Mono's TLS can't read OpenSSL 3's default PKCS#12 encryption, hence the older algorithms.
openssl pkcs12 -export -in server.pem -inkey server.key -out server.pfx -passout pass: \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
HOME=$2 cert-sync --quiet --user ca.pem
