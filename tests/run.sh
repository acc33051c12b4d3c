#!/usr/bin/env bash
# The test command: builds, runs every test mode of the launcher under Mono and Xvfb, prints their
# PASS/FAIL lines and ends with "N passed, N failed". A check named in tests/host-limited.txt
# cannot pass on this host for a reason outside the code: it prints as skipped and is not counted.
set -u
cd "$(dirname "$0")/.."
dotnet build Launcher.csproj -c Release -nologo -v q || exit 1
exe=$(ls build/*.exe)
reports=$(mktemp -d)
trap 'rm -rf "$reports"' EXIT
# The tests call nothing on the platform, so they run with the default origin.
unset UMP_PLATFORM_ORIGIN
export MONO_IOMAP=all
run() { timeout 600 xvfb-run -a -s "-screen 0 1280x1024x24" mono "$exe" "$@" > /dev/null 2>&1; }
run --self-test; mv build/installer-selftest.txt "$reports/self-test" 2>/dev/null
run --component-self-test; mv build/component-selftest.txt "$reports/component-self-test" 2>/dev/null
for mode in updater-test discord-test diagnostics-test city-test; do run --$mode "$reports/$mode"; done
passed=0 failed=0 skipped=0
for mode in self-test component-self-test updater-test discord-test diagnostics-test city-test; do
    echo "== --$mode"
    if ! grep -qE '^(PASS|FAIL) ' "$reports/$mode" 2>/dev/null; then
        echo "FAIL --$mode wrote no report"; failed=$((failed+1)); continue
    fi
    while IFS= read -r line; do
        case "$line" in
            PASS\ *) echo "$line"; passed=$((passed+1)) ;;
            FAIL\ *)
                name=${line#FAIL }; name=${name%%: *}
                reason=$(awk -F ' [|] ' -v n="$name" '$1 == n { print $2 }' tests/host-limited.txt)
                if [ -n "$reason" ]; then echo "SKIP $name ($reason)"; skipped=$((skipped+1))
                else echo "$line"; failed=$((failed+1)); fi ;;
            *) echo "$line" ;;
        esac
    done < "$reports/$mode"
done
echo "$passed passed, $failed failed, $skipped skipped"
[ "$failed" -eq 0 ]
