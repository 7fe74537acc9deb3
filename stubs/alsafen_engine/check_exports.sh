#!/usr/bin/env bash
# Lists every entry point that 003_AlsaFenEngine/src/Interop declares (EntryPoint name and the C#
# declaration that follows it) and checks that the built stand-in library exports each of them.
# usage: stubs/alsafen_engine/check_exports.sh [path/to/libalsafen_engine.so] [--list]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
lib=${1:-$root/003_AlsaFenEngine/obj/native/libalsafen_engine.so}
if [[ "${2:-}" == "--list" || "${1:-}" == "--list" ]]; then
  # Prints "entry<TAB>C# declaration" (the declaration joined onto one line).
  for f in "$root"/003_AlsaFenEngine/src/Interop/*.cs; do
    awk '/EntryPoint = "/ { match($0, /EntryPoint = "[a-z0-9_]+"/); e = substr($0, RSTART + 14, RLENGTH - 15); d = ""; next }
         e != "" { d = d " " $0; if ($0 ~ /;[[:space:]]*$/) { gsub(/[[:space:]]+/, " ", d); print e "\t" d; e = "" } }' "$f"
  done | sort
  [[ "${1:-}" == "--list" ]] && exit 0
fi
declared=$(grep -ho 'EntryPoint = "[a-z0-9_]*"' "$root"/003_AlsaFenEngine/src/Interop/*.cs | sed 's/.*"\(.*\)"/\1/' | sort -u)
exported=$(nm -D --defined-only "$lib" | awk '$2 == "T" { print $3 }' | sort -u)
missing=$(comm -23 <(echo "$declared") <(echo "$exported"))
echo "declared: $(echo "$declared" | wc -l), exported: $(echo "$exported" | grep -c '^nd_')"
if [[ -n "$missing" ]]; then echo "MISSING exports:"; echo "$missing"; exit 1; fi
echo "every declared entry point is exported"
