#!/usr/bin/env bash
# Тестовая PKI: УЦ с CRL и пользовательский сертификат (.pfx), установленные в хранилища Mono и системы.
# Запуск: pki.sh КАТАЛОГ ПАРОЛЬ
set -eu
dir=$1 pass=$2
mkdir -p "$dir" && cd "$dir"
rm -rf db && mkdir db && touch db/index.txt && echo 1000 > db/serial && echo 1000 > db/crlnumber
cat > ca.cnf <<CNF
[ca]
default_ca = test_ca
[test_ca]
dir = db
database = db/index.txt
serial = db/serial
crlnumber = db/crlnumber
new_certs_dir = db
default_md = sha256
default_days = 365
default_crl_days = 30
policy = any
crl_extensions = crl_ext
copy_extensions = none
[any]
commonName = supplied
[crl_ext]
authorityKeyIdentifier = keyid:always
[ca_ext]
basicConstraints = critical,CA:true
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
[few_ext]
keyUsage = critical,digitalSignature,nonRepudiation,dataEncipherment
[user_ext]
basicConstraints = CA:false
keyUsage = critical,digitalSignature,nonRepudiation,keyEncipherment,dataEncipherment
extendedKeyUsage = clientAuth,emailProtection
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid,issuer
crlDistributionPoints = URI:http://localhost/ca.crl
CNF
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 365 -subj "/CN=ZALREREN Test CA" \
  -config ca.cnf -extensions ca_ext 2>/dev/null
openssl ca -batch -config ca.cnf -gencrl -keyfile ca.key -cert ca.crt -out ca.crl.pem 2>/dev/null
openssl crl -in ca.crl.pem -outform DER -out ca.crl
for who in user other few; do
  openssl req -newkey rsa:2048 -nodes -keyout $who.key -out $who.csr -subj "/CN=ZALREREN Test $who" 2>/dev/null
  ext=user_ext; [ $who = few ] && ext=few_ext
  openssl ca -batch -config ca.cnf -keyfile ca.key -cert ca.crt -in $who.csr -out $who.pem -extensions $ext 2>/dev/null
  openssl x509 -in $who.pem -outform DER -out $who.crt
  openssl pkcs12 -export -in $who.pem -inkey $who.key -out $who.pfx -passout pass:$pass \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
done
openssl req -x509 -newkey rsa:2048 -nodes -keyout self.key -out self.pem -days 30 -subj "/CN=ZALREREN Stranger" 2>/dev/null
openssl x509 -in self.pem -outform DER -out self.crt
openssl pkcs12 -export -in self.pem -inkey self.key -out self.pfx -passout pass:$pass -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
# Прежний тестовый УЦ с тем же именем убирается из хранилищ Mono (обычного и BTLS), иначе проверка идёт по нему.
for f in /usr/share/.mono/certs/Trust/*; do
  openssl x509 -inform DER -in "$f" -noout -subject 2>/dev/null | grep -q "ZALREREN Test CA" && rm -f "$f"
done
rm -f /usr/share/.mono/new-certs/Trust/"$(openssl x509 -in ca.crt -noout -subject_hash)".*
cp ca.crt /usr/local/share/ca-certificates/zalreren-test-ca.crt && update-ca-certificates >/dev/null 2>&1
rm -rf ~/.config/.mono/certs
certmgr -add -c Trust ca.crt >/dev/null
certmgr -add -crl CA ca.crl >/dev/null
certmgr -add -c My user.crt >/dev/null
# сертификат всего с тремя расширениями — в отдельном хранилище
certmgr -add -c AddressBook few.crt >/dev/null
certmgr -importKey -c -p "$pass" My user.pfx >/dev/null
