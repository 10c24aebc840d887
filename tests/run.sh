#!/bin/bash
# Builds, starts the licence server stand-in and runs each job in test mode.
cd "$(dirname "$0")/.." && dotnet build -c Release -nologo -v q || exit 1
T=$(mktemp -d) PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 stubs/licence-server.py $PORT &> $T/server.log & trap "kill $!; rm -rf $T" EXIT; sleep 1
pass=0 fail=0 ERR="ERROR This licence code is not valid." GX="mono bin/Release/net48/GxSetup.exe"
run() { D=$T/$1; shift; $GX /test $D /server http://127.0.0.1:$PORT "$@"; rc=$?; R=$(cat $D/result.txt); }
t() { if eval "$2"; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL $1 (exit $rc): $R"; fi; }

run install /code ab-12
t install '[ $rc = 1 ] && [[ $R = Installing*$'"'\n'"'"$ERR" ]] && grep -q "^/activate .*code=AB12" $T/server.log && [ ! -e $D/LocalApplicationData -a ! -e $D/ApplicationData ]'
run empty /code " - "; t "empty code" '[ $rc = 1 ] && [ "$R" = "ERROR Enter the licence code." ]'
run forged /code ab-12 /activation "AB12|X|School|2099-01-01
$(head -c 64 /dev/zero | base64 -w0)"
t "forged lease" '[ $rc = 1 ] && [[ $R = *"ERROR The licence is not valid"* ]] && [ ! -e $D/ApplicationData ]'
$GX /test; rc=$?; $GX /test $T/x /server http://licence.invalid; t "bad arguments" '[ $rc$? = 22 ]'

run update /update; t "update without licence" '[ $rc = 1 ] && [[ $R = "ERROR No licence"* ]]'
L="$T/stored/ApplicationData/GALLERA Timetable by RalveRix"; mkdir -p "$L"; printf 'CD34|X|S|2099-01-01\nAA\n' > "$L/licence.txt"
run stored /update; t update '[ $rc = 1 ] && [[ $R = *"$ERR" ]] && grep -q "^/activate .*code=CD34" $T/server.log'

G=$T/gone P=$G/LocalApplicationData/Programs/gx-timetable L="$G/ApplicationData/GALLERA Timetable by RalveRix"
mkdir -p $P "$L" $G/DesktopDirectory $G/Programs; touch $P/a.exe "$L/licence.txt" $G/{DesktopDirectory,Programs}/"GALLERA Timetable.url"
run gone /uninstall; t uninstall '[ $rc = 0 ] && [ "$R" = OK ] && [ ! -e $P ] && [ -z "$(find $G/DesktopDirectory $G/Programs -type f)" ] && [ -e "$L/licence.txt" ]'
run none /uninstall; t "uninstall with nothing installed" '[ $rc = 0 ] && [ "$R" = OK ]'

echo "$pass passed, $fail failed"; [ $fail = 0 ]
