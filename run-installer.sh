#!/bin/bash
# Starts the extension installer under Mono with its stand-ins: `./run-installer.sh [switches]`.
# Folder: $TELMELIN_INSTALLER_DIR, default /tmp/telmelin-installer. When the folder is first made, the
# payload placeholders (stubs/Installer/payload) are laid in it; the exe and the stand-ins are laid
# on every start. The stand-ins append their command lines to standin-calls.log in that folder.
set -e
root=$(cd "$(dirname "$0")" && pwd)
dir=${TELMELIN_INSTALLER_DIR:-/tmp/telmelin-installer}
out=bin/Debug/net48
stubs=$root/stubs/Installer
[ -f "$root/ExtensionInstaller/$out/ExtensionInstaller.exe" ] || dotnet build -nologo -v q "$root/ExtensionInstaller/ExtensionInstaller.csproj" >&2
for n in regsvr32 regasm chrome; do
    [ -f "$stubs/$n/$out/$n.exe" ] || dotnet build -nologo -v q "$stubs/$n/$n.csproj" >&2
done
[ -d "$dir" ] || { mkdir -p "$dir"; cp -r "$stubs/payload/." "$dir/"; }
cp "$root/ExtensionInstaller/$out/"*.{exe,dll,config} "$dir/"
# regsvr32 and chrome are found through PATH, which needs a file without .exe: a wrapper runs mono.
mkdir -p "$dir/standins"
for n in regsvr32 chrome; do
    cp "$stubs/$n/$out/$n.exe" "$dir/standins/"
    printf '#!/bin/sh\nexec mono "$0.exe" "$@"\n' > "$dir/standins/$n"
    chmod +x "$dir/standins/$n"
done
# regasm has a fixed Windows path: Mono wants a file of exactly that name in the working folder,
# then runs it as the relative path with slashes.
regasm='C:/WINDOWS/Microsoft.NET/Framework/v2.0.50727/regasm.exe'
mkdir -p "$dir/$(dirname "$regasm")"
cp "$stubs/regasm/$out/regasm.exe" "$dir/$regasm"
cp "$stubs/regasm/$out/regasm.exe" "$dir/${regasm//\//\\}"
chmod +x "$dir/$regasm" "$dir/${regasm//\//\\}"
# The Chrome stand-in's Default profile, so that the extension files get copied into it.
mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}/Google/Chrome/User Data/Default/Extensions"
export PATH="$dir/standins:$PATH" MONO_IOMAP=all
cd "$dir"
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a mono ExtensionInstaller.exe "$@"
fi
exec mono ExtensionInstaller.exe "$@"
