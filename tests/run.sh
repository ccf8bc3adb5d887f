#!/usr/bin/env bash
# Starts the service as start.sh does, calls SendSMS over HTTP and checks its answers, its connections and the rows
# that the SQL Server stand-in prints; Startup.ini variants are written with the project's Simple3Des.
cd "$(dirname "$0")/.."
shopt -s lastpipe
log=$(mktemp)
cp src/Startup.ini "$log.ini"
bash start.sh > "$log" 2>&1 &
trap 'kill $!; wait; cp "$log.ini" src/Startup.ini' EXIT
for i in $(seq 180); do curl -sf -o /dev/null http://localhost:8080/SMS.asmx?wsdl && break; sleep 1; done
passed=0 failed=0
check() { if grep -qE "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
ok() { echo "Status&gt;ok&lt;/Status&gt;&lt;PendingId&gt;$1&lt;"; }
fail='Status&gt;fail&lt;/Status&gt;&lt;PendingId&gt;0&lt;'
cs() { csharp -r:src/bin/SolteRex.dll -e "var d = new SolteRex.Simple3Des(\"CONFIG_PASSPHRASE_PLACEHOLDER\"); $1"; }
setting() { cp "$log.ini" src/Startup.ini; echo "$1=$(cs "print(d.EncryptData(\"$2\"));")" >> src/Startup.ini; }
post() { curl -s http://localhost:8080/SMS.asmx/SendSMS -d "SecretKey=$1&Mobile=0912&Message=$2&TransactionId=$3&TransactionDate=2026-12-13"; }

curl -s http://localhost:8080/SMS.asmx -H 'Content-Type: text/xml; charset=utf-8' -H 'SOAPAction: "http://tempuri.org/SendSMS"' \
  -d '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><SendSMS xmlns="http://tempuri.org/"><SecretKey/><Mobile>0912</Mobile><Message>hello there</Message><TransactionId>T1</TransactionId><TransactionDate>2026-12-13</TransactionDate></SendSMS></soap:Body></soap:Envelope>' \
  | check "SOAP call answers ok" "$(ok 1)"
check "the stand-in stores what was sent" "Id=1 CountSend=0 MSGText=hello there MobileNo=0912 SaveDate=[0-9 :.-]+ IntSaveDate=[0-9]{12} TransactionId=T1 TransactionDate=2026-12-13 MsgPriority=0$" < "$log"

setting 5 "urgent;otp"
post "" "your OTP code" T2 | check "priority word answers ok" "$(ok 2)"
check "priority word in other case stores MsgPriority 1" "TransactionId=T2 .* MsgPriority=1$" < "$log"

setting 9 "s3cret"
post nope hello T3 | check "wrong secret key fails" "$fail"
post S3CRET hello T4 | check "secret key in other case answers ok" "$(ok 3)"

setting 8 "192.0.2.1"
post "" hello T5 | check "caller not listed fails" "$fail"
setting 8 "192.0.2.1;127.0.0.1"
post "" hello T6 | check "listed caller answers ok" "$(ok 4)"
ss -Htn state established '( dport = :1433 )' | wc -l | check "calls hand their one connection back to the pool" "^1$"

cs 'var e = d.EncryptData("a;b"); var s = new SolteRex.SMS(); print(s.DecodeString(e, "CONFIG_PASSPHRASE_PLACEHOLDER") + "|" + s.DecodeString(e, "other") + "|");' \
  | check "DecodeString reads Simple3Des values and gives \"\" under another passphrase" "^a;b\|\|$"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
