#!/bin/sh
# Runs the built SybeRo.exe as a user would and checks its exit code, stdout and stderr.
cd "$(dirname "$0")/.." || exit 1
passed=0 failed=0 errors=$(mktemp)

# check NAME LANG EXIT STDOUT STDERR-PATTERN FILE...
check() {
    name=$1 lang=$2 want_exit=$3 want_out=$4 want_err=$5
    shift 5
    out=$(LANG=$lang mono SybeRo.exe "$@" 2>"$errors")
    code=$? err=$(cat "$errors")
    case $err in
    $want_err) [ "$code" = "$want_exit" ] && [ "$out" = "$want_out" ] && passed=$((passed + 1)) && return ;;
    esac
    failed=$((failed + 1))
    echo "FAIL $name: exit $code, stdout '$out', stderr '$err'"
}

check "two lines in English" en_US.UTF-8 0 \
    '{"text":"Hello brave new World\nSecond line of text","pages":1,"language":"en-US"}' "" tests/two-lines.png
check "wide Turkish image is scaled and read" tr_TR.UTF-8 0 \
    '{"text":"Çiçekçi güzel ağaç\nIşık ölçüsü şüphe","pages":1,"language":"tr-TR"}' "" tests/turkish-wide.png
check "no argument" en_US.UTF-8 1 "" "başlatma: Bir dosya seçin."
check "no OCR pack for the language" de_DE.UTF-8 1 "" "OCR motoru: *" tests/two-lines.png
check "missing file" en_US.UTF-8 1 "" "Dosya okuma: *" tests/missing.png
check "file that is no image" en_US.UTF-8 1 "" "Dosya okuma: *" tests/run.sh

rm -f "$errors"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
