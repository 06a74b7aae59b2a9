#!/usr/bin/env bash
# End-to-end tests: builds PelvoNo.exe, then starts it as a user does, under Xvfb, each
# run in its own working folder with its own database and config.dat.
set -u
cd "$(dirname "$0")/.."
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0"
out=$(dotnet build src/PelvoNo.csproj -c Release -nologo 2>&1) || { echo "$out"; exit 1; }
exe=$PWD/src/bin/Release/net48/PelvoNo.exe schema=$PWD/db/knifedata.sql
export LC_ALL=C.UTF-8 MONO_IOMAP=all
passed=0 failed=0
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
# A home of its own, where Mono's Open dialog keeps its settings and finds a Desktop.
export HOME=$work
mkdir "$work/Desktop"

# A new working folder, with an empty database that its config.dat names.
new() {
    dir=$(mktemp -d -p "$work")
    mkdir -p "$dir/C:/ProgramData/Prirerel"
    sqlite3 "$dir/k.db" < "$schema"
    echo "Database=$dir/k.db" > "$dir/C:/ProgramData/Prirerel/config.dat"
}
start() { (cd "$dir" && exec timeout 60 mono "$exe" "$@") & pid=$!; }
finish() { wait $pid; rc=$?; }
# Waits for a visible window named $1 and prints its id.
window() { timeout 20 xdotool search --sync --onlyvisible --name "^$1\$" | head -1; }
# Waits for the window named $1 and clicks it.
press() {
    local id=$(window "$1")
    [ -n "$id" ] && xdotool mousemove --window "$id" 5 5 click 1
}
# Waits for a message box captioned $1, then presses its OK.
box() { [ -n "$(window "$1")" ] && press OK; }
# Waits for the Open dialog, then types the file $1 into it.
pick() { [ -n "$(window Open)" ] && xdotool type "$1" && xdotool key Return; }
sql() { sqlite3 "$dir/k.db" "$1"; }
stored() { sql 'select count(*) from t_KnifeTests; select count(*) from t_KnifeTestData'; }
is() { [ "$2" = "$3" ] || { ok=0; printf '  %s: expected [%s], got [%s]\n' "$1" "$2" "$3"; }; }
t() {
    ok=1
    "$1"
    if [ $ok = 1 ]; then passed=$((passed + 1)); echo "ok $1"; else failed=$((failed + 1)); echo "FAILED $1"; fi
}

import_files() {
    new
    printf 'PERSON,Ann\nbladeid,K-7\nLabel3,left\nColour,red\nMemo,first try\n#data#\n1,10\n2,25\n3,40\n#end#\n' > "$dir/t1.txt"
    printf 'Person,Bo\nBladeId,K-8\nDate,01/02/2026\nTime,09:30\nScore,7\nBladeCond,worn\n#data#\n4,5\n5,6\n#end#\n' > "$dir/t2.txt"
    local day=$(date +%m/%d/%Y) now=$(date +%H:%M)
    start "$dir/t1.txt"; finish
    is "exit" 0 $rc
    # the minute may have turned during the run
    local stored_time=$(sql 'select TestTime from t_KnifeTests')
    [ "$stored_time" = "$(date +%H:%M)" ] && now=$stored_time
    is "log" "Added: Test Id:1  Time:$now   Date:$day" "$(cat "$dir/anagodb.log")"
    # named from its own folder
    start t2.txt; finish
    is "exit" 0 $rc
    is "log" "Added: Test Id:1  Time:$now   Date:$day
Added: Test Id:2  Time:09:30   Date:01/02/2026" "$(cat "$dir/anagodb.log")"
    is "tests" "1|Sharpness|$day|$now|Ann|K-7|-|0|KST-BOT300|Average|first try|-|-|left|-|-|-|-|-|-|No|0|0|N-A|0|Standard Mode|0|0|0
2|Sharpness|01/02/2026|09:30|Bo|K-8|worn|7|KST-BOT300|Average| |-|-|-|-|-|-|-|-|-|No|0|0|N-A|0|Standard Mode|0|0|0" "$(sql 'select * from t_KnifeTests')"
    is "data" "1|10|10|0
1|20|25|1
1|30|40|2
2|40|5|0
2|50|6|1" "$(sql 'select * from t_KnifeTestData')"
}

missing_person() {
    new
    printf 'Person,\nBladeId,K-7\n#data#\n1,10\n#end#\n' > "$dir/t.txt"
    start "$dir/t.txt"; box ERROR; finish
    is "exit" 0 $rc
    is "stored" "0
0" "$(stored)"
}

database_not_found() {
    new
    printf 'Person,Ann\nBladeId,K-7\n#data#\n1,10\n#end#\n' > "$dir/t.txt"
    rm "$dir/C:/ProgramData/Prirerel/config.dat"
    start "$dir/t.txt"; press OK; finish
    is "no config: exit" 0 $rc
    echo "Database=$dir/none.db" > "$dir/C:/ProgramData/Prirerel/config.dat"
    start "$dir/t.txt"; press OK; finish
    is "no file: exit" 0 $rc
    is "no file: made" "" "$(ls "$dir" | grep none)"
    is "stored" "0
0" "$(stored)"
}

bad_distance() {
    new
    printf 'Person,Ann\nBladeId,K-7\n#data#\n1,10\n2.5,20\n3,30\n#end#\n' > "$dir/t.txt"
    start "$dir/t.txt"; press OK; finish
    is "exit" 0 $rc
    is "tests" 1 "$(sql 'select count(*) from t_KnifeTests')"
    is "data" "1|10|10|0" "$(sql 'select * from t_KnifeTestData')"
}

open_dialog() {
    new
    printf 'Person,Ann\nBladeId,K-7\n#data#\n1,10\n#end#\n' > "$dir/t.txt"
    start; pick "$dir/t.txt"; finish
    is "picked: exit" 0 $rc
    is "picked: stored" "1|10|10|0" "$(sql 'select * from t_KnifeTestData')"
    is "picked: log" 1 "$(grep -c 'Test Id:1 ' "$dir/anagodb.log")"
    start; press Cancel; finish
    is "cancel: exit" 0 $rc
    start "$dir/none.txt"; box ERROR; press Cancel; finish
    is "no such file: exit" 0 $rc
    is "stored" "1
1" "$(stored)"
}

retry() {
    new
    printf 'Person,Zed\nBladeId,Z-1\nScore,9\n#data#\n5,50\n6,60\n' > "$dir/nodata.txt"
    printf 'Label1,x\nmemo\n#data#\n#end#\n' > "$dir/format.txt"
    printf 'BladeId,B-9\n#data#\n1,10\n2,20\n3,30\n#end#\n' > "$dir/noperson.txt"
    printf 'Person,Ann\nBladeId,B-9\n#data#\n1,10\n2,20\n3,30\n#end#\n' > "$dir/good.txt"
    start "$dir/nodata.txt"; box ERROR; pick "$dir/noperson.txt"; box ERROR; finish
    is "refused: exit" 0 $rc
    is "refused: stored" "0
0" "$(stored)"
    start "$dir/nodata.txt"; box ERROR; pick "$dir/format.txt"; box ERROR; pick "$dir/good.txt"; finish
    is "stored: exit" 0 $rc
    is "stored: test" "1|Ann|B-9|0|-" "$(sql 'select TestID, PersonID, KnifeID, Score, TaskID from t_KnifeTests')"
    is "stored: data" "1|10|10|0
1|20|20|1
1|30|30|2" "$(sql 'select * from t_KnifeTestData')"
}

t import_files
t missing_person
t database_not_found
t bad_distance
t open_dialog
t retry
echo "$passed passed, $failed failed"
[ $failed = 0 ]
