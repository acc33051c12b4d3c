#!/usr/bin/env bash
# The test command: builds, runs every test mode of the launcher under Mono and Xvfb, prints their
# PASS/FAIL lines and ends with "N passed, N failed". A check named in tests/host-limited.txt
# with the failure text it prints on this host cannot pass here for a reason outside the code: it
# prints as skipped and is not counted. Any other failure under that name counts.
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
# A report left by an earlier run must not stand in for a mode that wrote none.
rm -f build/installer-selftest.txt build/component-selftest.txt
run --self-test; mv build/installer-selftest.txt "$reports/self-test" 2>/dev/null
run --component-self-test; mv build/component-selftest.txt "$reports/component-self-test" 2>/dev/null
for mode in updater-test discord-test diagnostics-test city-test; do run --$mode "$reports/$mode"; done
passed=0 failed=0 skipped=0
for mode in self-test component-self-test updater-test discord-test diagnostics-test city-test; do
    echo "== --$mode"
    if ! grep -qE '^(PASS|FAIL) ' "$reports/$mode" 2>/dev/null; then
        echo "FAIL --$mode wrote no report"; failed=$((failed+1)); continue
    fi
    # The last line may lack its newline.
    while IFS= read -r line || [ -n "$line" ]; do
        case "$line" in
            PASS\ *) echo "$line"; passed=$((passed+1)) ;;
            FAIL\ *)
                name=${line#FAIL }; text=${name#*: }; name=${name%%: *}
                reason=$(awk -F ' [|] ' -v n="$name" -v t="$text" '$1 == n && $2 == t { print $3 }' tests/host-limited.txt)
                if [ -n "$reason" ]; then echo "SKIP $name ($reason)"; skipped=$((skipped+1))
                else echo "$line"; failed=$((failed+1)); fi ;;
            *) echo "$line" ;;
        esac
    done < "$reports/$mode"
done
echo "$passed passed, $failed failed, $skipped skipped"
[ "$failed" -eq 0 ]
