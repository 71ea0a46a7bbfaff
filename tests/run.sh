#!/usr/bin/env bash
# Builds KajoUninstall.exe and drives it under Xvfb as a user does: each case lays out an install
# in a HOME of its own, starts the exe from the install folder and clicks its message-box buttons.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ "${1:-}" != --cases ]; then
  dotnet build -c Release
  [ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
  exec xvfb-run -a bash "$0" --cases
fi
set +e
unset XDG_DATA_HOME XDG_CONFIG_HOME
export PATH="$PWD/stubs:$PATH"
build=$PWD/bin/Release/net48/KajoUninstall.exe
homes=$(mktemp -d); trap 'rm -rf "$homes"' EXIT
pass=0 fail=0

# A new HOME holding two installed versions as the installer leaves them, the Uninstall\Kajo key
# in Mono's registry, both shortcuts (under Mono the Start-menu one lies in the working folder)
# and the exe copied into the install folder.
layout() {
  export HOME=$(mktemp -d -p "$homes")
  root=$HOME/.local/share/Programs/Kajo
  key=$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/kajo
  v1=versions/0.15.0-1111 v2=versions/0.15.0-2222
  mkdir -p "$root/$v1/resources" "$root/$v2/resources" "$root/Kajo" "$HOME/Desktop" "$key"
  for v in $v1 $v2; do
    echo app > "$root/$v/Kajo.exe"; echo app > "$root/$v/resources/app.asar"
    printf '%s\n' $v/Kajo.exe $v/resources/app.asar >> "$root/installed-files.txt"
  done
  echo Kajo > "$root/.kajo-install"; echo "$root/$v2/Kajo.exe" > "$root/current.txt"
  echo lnk > "$HOME/Desktop/Kajo.lnk"; echo lnk > "$root/Kajo/Kajo.lnk"
  echo '<values><value name="DisplayName" type="string">Kajo</value></values>' > "$key/values.xml"
  cp "$build" "$root/KajoUninstall.exe"
}
snapshot() { (cd "${1:-$HOME}" && find . | sort); }
# unchanged EXIT: the run ended with EXIT and HOME still holds what the caller's $before listed.
unchanged() { [ $rc = $1 ] && [ "$(snapshot)" = "$before" ]; }

# run [BUTTON...] -- [ARG...]: starts the exe, clicks each button in turn as its box appears and
# sets rc to the exit code; a run still going after 20 seconds is killed and fails its case.
run() {
  local buttons=() pid w i
  while [ "$1" != -- ]; do buttons+=("$1"); shift; done; shift
  (cd "$root" && exec mono KajoUninstall.exe "$@") & pid=$!
  for b in "${buttons[@]}"; do
    w=$(timeout 20 xdotool search --sync --name "^$b\$" | head -1)
    [ -n "$w" ] && xdotool mousemove --window "$w" 10 10 click 1
  done
  for i in $(seq 100); do kill -0 $pid 2>/dev/null || break; sleep 0.2; done
  kill $pid 2>/dev/null; wait $pid; rc=$?
}

check() {
  if "$2"; then pass=$((pass + 1)); echo "ok: $1"; else fail=$((fail + 1)); echo "FAILED: $1"; fi
}

confirmed_uninstall() {
  layout
  mkdir -p "$root/$v1/notes" "$root/projects"; echo story > "$root/$v1/notes/tarina.txt"
  echo story > "$root/projects/tarina.txt"
  # Only recorded files under versions go; a recorded file already missing is no error.
  printf '%s\n' projects/tarina.txt $v2/gone.dll >> "$root/installed-files.txt"
  run Yes --
  [ $rc = 0 ] || return 1
  for i in $(seq 60); do [ -e "$root/KajoUninstall.exe" ] || break; sleep 0.5; done
  [ "$(snapshot "$root" | tr '\n' ' ')" = ". ./.kajo-install ./Kajo ./projects ./projects/tarina.txt ./versions ./$v1 ./$v1/notes ./$v1/notes/tarina.txt " ] &&
    [ ! -e "$HOME/Desktop/Kajo.lnk" ] && [ ! -e "$key" ]
}

not_installed() {
  layout; rm "$root/.kajo-install"; local before=$(snapshot)
  run -- --verify-uninstall; unchanged 1 || return 1
  run OK --; unchanged 1
}

answered_no() {
  layout; local before=$(snapshot)
  run No --; unchanged 0
}

app_running() {
  layout; cp /bin/sleep "$root/$v2/Kajo"; "$root/$v2/Kajo" 60 & local app=$! before=$(snapshot)
  run Yes -- --verify-uninstall; kill $app
  unchanged 1
}

record_leaves_install_folder() {
  layout; echo keep > "$root/../outside.txt"
  sed -i '1i ../outside.txt' "$root/installed-files.txt"; local before=$(snapshot)
  run Yes -- --verify-uninstall; unchanged 1
}

check "a confirmed uninstall removes what the installer recorded and deletes its own exe" confirmed_uninstall
check "without the install marker nothing is removed, with or without the error box" not_installed
check "answering No removes nothing" answered_no
check "a copy of Kajo running from the install folder stops removal" app_running
check "a record line leaving the install folder stops removal" record_leaves_install_folder
echo "$pass passed, $fail failed"
[ $fail = 0 ]
