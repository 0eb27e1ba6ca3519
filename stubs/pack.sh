#!/usr/bin/env bash
# Stand-in packages and a stand-in front end, built from the stand-in sources beside this script
# with Mono's mcs (see README):
#   stubs/pack.sh syvivel <V7|V8> <version> <port> <out.zip> [module-id]
#       a SyviVel package; SyviVel.Maintenance.exe and its .config come from HOST_DIR
#       (default: bin/Release/net48)
#   stubs/pack.sh marketplace <V7|V8> <version> <AssemblyName> <out.zip> [--bundle-api]
#       a marketplace plugin package; --bundle-api also packs Resto.Front.Api.<API>.dll
#   stubs/pack.sh front <V7|V8> <folder>
#       a front-end installation: <folder>/Front.Net with Plugins and Resto.Front.Api.<API>.dll
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
kind=$1 api=$2
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/package"

compile_api() {
    mcs -nologo -target:library -out:"$1/Resto.Front.Api.$api.dll" "$here/FrontApi/FrontApi.cs"
}

# compile <source> <assembly name> <version>
compile_plugin() {
    compile_api "$work"
    printf '[assembly: System.Reflection.AssemblyVersion("%s")]\n' "$3" > "$work/Version.cs"
    mcs -nologo -target:library -r:"$work/Resto.Front.Api.$api.dll" -out:"$work/package/$2.dll" "$1" "$work/Version.cs"
}

# manifest <assembly file> <module id>
manifest() {
    printf '<?xml version="1.0" encoding="utf-8"?>\n<Manifest>\n  <FileName>%s</FileName>\n  <ApiVersion>%s</ApiVersion>\n  <LicenseModuleId>%s</LicenseModuleId>\n</Manifest>\n' \
        "$1" "$api" "$2" > "$work/package/Manifest.xml"
}

pack() {
    local out
    out=$(realpath -m "$1")
    mkdir -p "$(dirname "$out")"
    rm -f "$out"
    (cd "$work/package" && zip -q -r "$out" .)
}

case "$kind" in
    syvivel)
        version=$3 port=$4 name=RenviNo.SyrvePOS.SyviVelScreenPlugin
        if [ "$api" = V7 ]; then module=${6:-19011701}; else module=${6:-21016318}; fi
        host=${HOST_DIR:-$here/../bin/Release/net48}
        compile_plugin "$here/ScreenPlugin/SyviVelScreenPlugin.cs" "$name" "$version"
        manifest "$name.dll" "$module"
        cat > "$work/package/$name.dll.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <applicationSettings>
    <RenviNo.SyrvePOS.SyviVelScreenPlugin.Properties.Settings>
      <setting name="HTTP_PORT" serializeAs="String">
        <value>$port</value>
      </setting>
    </RenviNo.SyrvePOS.SyviVelScreenPlugin.Properties.Settings>
  </applicationSettings>
</configuration>
XML
        cp "$host/SyviVel.Maintenance.exe" "$host/SyviVel.Maintenance.exe.config" "$work/package/"
        pack "$5"
        ;;
    marketplace)
        version=$3 name=$4
        compile_plugin "$here/MarketplacePlugin/SamplePlugin.cs" "$name" "$version"
        manifest "$name.dll" 4242
        if [ "${6:-}" = --bundle-api ]; then cp "$work/Resto.Front.Api.$api.dll" "$work/package/"; fi
        pack "$5"
        ;;
    front)
        mkdir -p "$3/Front.Net/Plugins"
        compile_api "$3/Front.Net"
        ;;
    *)
        echo "usage: see the top of $0" >&2
        exit 10
        ;;
esac
