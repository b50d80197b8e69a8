#!/usr/bin/env bash
# Starts the reminder job in the current folder: builds when needed, makes TLOG.db from the schema
# when it is missing, starts the mail web service stand-in (mails go to MailDrop/), runs the program
# under Mono and stops the service again.
set -e
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/src/ComplianceReminderForLegal" -nologo -v q
dotnet build "$root/stubs/MailWebService" -nologo -v q
[ -f TLOG.db ] || sqlite3 TLOG.db < "$root/src/ComplianceReminderForLegal/TLOG.sql"

mono "$root/stubs/MailWebService/bin/Debug/net48/MailWebService.exe" MailDrop > MailDrop.log 2>&1 &
service=$!
trap 'kill $service' EXIT
for i in $(seq 50); do grep -q Listening MailDrop.log && break; sleep 0.2; done

MONO_IOMAP=all mono "$root/src/ComplianceReminderForLegal/bin/Debug/net48/ComplianceReminderForLegal.exe"
