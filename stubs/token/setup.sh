#!/usr/bin/env bash
# Stand-in setup: makes a test CA and user certificates in Mono's CurrentUser store
# and a SoftHSM2 token in place of the USB token; not a test helper.
# Usage: bash stubs/token/setup.sh DIR   (needs: openssl, mono-complete, softhsm2, opensc)
# Writes DIR/env.sh (source it) and prints it last. Files in DIR: ca.crt/ca.key (PEM),
# ca.crl (DER), ca.crl.pem, store.crt/.key/.pfx, expired.crt/.key/.pfx, token.crt (PEM),
# token.der (DER cert), token.key.der (DER PKCS#8 key), softhsm2.conf, tokens/, lib/, home/, setup.log.
set -Eeuo pipefail   # -E: the ERR trap also fires inside functions

[ $# -eq 1 ] || { echo "usage: $0 DIR" >&2; exit 2; }
mkdir -p "$1"
D=$(cd "$1" && pwd)
LOG=$D/setup.log
MODULE=/usr/lib/softhsm/libsofthsm2.so
LABEL=CyteMexToken SO_PIN=12345678 PIN=123456 PWD_PFX=test1234
SUBJ='/C=VN/O=Cong ty Thu nghiem'
# Serials: first byte < 0x80 so .NET GetSerialNumberString has no leading 00.
S_STORE=1A2B3C4D01 S_EXPIRED=1A2B3C4D02 S_TOKEN=1A2B3C4D03
: >"$LOG"
trap 'echo "setup.sh failed (line $LINENO), see $LOG" >&2' ERR
cd "$D"

# Start every run from scratch so that a re-run into the same DIR works too.
rm -rf ca.db* ca.crl* ca.serial* newcerts home tokens lib {ca,store,expired,token}.{crt,key,csr,pfx,der} token.key.der
mkdir -p newcerts home tokens lib
: >ca.db

# 1. Test CA, ca config, user certificates, CRL.
cat >ca.cnf <<EOF
[ ca ]
default_ca = testca
[ testca ]
dir = $D
database = \$dir/ca.db
new_certs_dir = \$dir/newcerts
certificate = \$dir/ca.crt
private_key = \$dir/ca.key
serial = \$dir/ca.serial
crlnumber = \$dir/ca.crlnumber
default_md = sha256
default_days = 730
default_crl_days = 3650
policy = anything
unique_subject = no
email_in_dn = no
copy_extensions = none
crl_extensions = crl_ext
[ anything ]
countryName = optional
organizationName = optional
commonName = supplied
userId = optional
[ v3_ca ]
basicConstraints = critical,CA:true
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid:always
[ usr ]
basicConstraints = CA:false
keyUsage = critical,digitalSignature,nonRepudiation
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid:always
[ crl_ext ]
authorityKeyIdentifier = keyid:always
EOF
echo 1000 >ca.crlnumber

openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
  -subj "$SUBJ/CN=CyteMex Test CA" -config ca.cnf -extensions v3_ca >>"$LOG" 2>&1

d() { date -u -d "$1" +%y%m%d%H%M%SZ; }   # openssl ca date format
newkey() {  # RSA 2048 key with full-length d (and p, q, dp, dq, qinv, to be safe): Mono's store
  # silently drops a key whose d has a leading zero byte (HasPrivateKey false), so draw again.
  for _ in $(seq 50); do
    openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$1" 2>>"$LOG"
    openssl rsa -in "$1" -traditional -outform DER 2>>"$LOG" | openssl asn1parse -inform DER |
      awk -F: '/INTEGER/{n++; l=length($NF); if((n==4&&l<512)||(n>=5&&l<256)) bad=1} END{exit bad}' && return
  done
  return 1
}
issue() {   # name serial CN start end [tax code]
  newkey "$1.key"
  openssl req -new -key "$1.key" -sha256 -out "$1.csr" \
    -subj "$SUBJ/CN=$3/UID=MST:${6:-0101234567}" >>"$LOG" 2>&1
  echo "$2" >ca.serial   # openssl ca has no -set_serial: the serial file fixes it
  openssl ca -batch -config ca.cnf -extensions usr -notext -in "$1.csr" -out "$1.crt" \
    -startdate "$(d "$4")" -enddate "$(d "$5")" >>"$LOG" 2>&1
}
issue store   "$S_STORE"   "Cong ty Thu nghiem"        "1 day ago"   "2 years"
issue expired "$S_EXPIRED" "Cong ty Thu nghiem Het han" "2 years ago" "1 year ago"
issue token   "$S_TOKEN"   "Nguoi ky Token"            "1 day ago"   "2 years"  0107654321
openssl ca -batch -config ca.cnf -gencrl -crldays 3650 -out ca.crl.pem >>"$LOG" 2>&1
openssl crl -in ca.crl.pem -outform DER -out ca.crl   # certmgr wants DER named *.crl

# 2. Mono CurrentUser stores of HOME=DIR/home: user certs with keys in My, CA + CRL in Trust/Root,
# and the token's certificate without its key in My, as the token's driver puts it there on Windows.
for n in store expired; do
  # no -certfile ca.crt: certmgr would add the CA to My as well
  openssl pkcs12 -export -inkey "$n.key" -in "$n.crt" -passout "pass:$PWD_PFX" \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$n.pfx"
  HOME=$D/home certmgr -add -c -p "$PWD_PFX" My "$n.pfx" >>"$LOG" 2>&1
done
HOME=$D/home certmgr -add -c My token.crt >>"$LOG" 2>&1
HOME=$D/home certmgr -add -c Trust ca.crt >>"$LOG" 2>&1
HOME=$D/home certmgr -add -crl Trust ca.crl >>"$LOG" 2>&1
# No separate Root add: Mono maps StoreName.Root to this same Trust store.
T=$D/home/.config/.mono/new-certs/Trust
mkdir -p "$T" && cp ca.crt "$T/$(openssl x509 -subject_hash -noout -in ca.crt).0"

# 3. SoftHSM2 token holding the token user's key and certificate.
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$D" >softhsm2.conf
export SOFTHSM2_CONF=$D/softhsm2.conf
softhsm2-util --init-token --free --label "$LABEL" --so-pin "$SO_PIN" --pin "$PIN" >>"$LOG" 2>&1
openssl pkcs8 -topk8 -nocrypt -in token.key -outform DER -out token.key.der
openssl x509 -in token.crt -outform DER -out token.der
P11=(pkcs11-tool --module "$MODULE" --token-label "$LABEL" --login --pin "$PIN")
"${P11[@]}" --write-object token.key.der --type privkey --label "Nguoi ky Token" --id 01 --usage-sign >>"$LOG" 2>&1
"${P11[@]}" --write-object token.der --type cert --label "Nguoi ky Token" --id 01 >>"$LOG" 2>&1
"${P11[@]}" --list-objects >token-objects.txt 2>>"$LOG"
[ "$(grep -c 'label: *Nguoi ky Token' token-objects.txt)" -eq 2 ] || { echo "token objects missing: $D/token-objects.txt" >&2; exit 1; }

# 4. The program loads a PKCS#11 library by bare name via LD_LIBRARY_PATH.
ln -sfn "$MODULE" lib/etpkcs11.dll

# 5. env.sh
cat >env.sh <<EOF
export HOME=$D/home
export SOFTHSM2_CONF=$D/softhsm2.conf
export LD_LIBRARY_PATH=$D/lib\${LD_LIBRARY_PATH:+:\$LD_LIBRARY_PATH}
export CYTEMEX_STORE_SERIAL=$S_STORE
export CYTEMEX_EXPIRED_SERIAL=$S_EXPIRED
export CYTEMEX_TOKEN_SERIAL=$S_TOKEN
export CYTEMEX_TOKEN_PIN=$PIN
export CYTEMEX_CERTS=$D
EOF
cat env.sh
