#!/usr/bin/env bash
# Lays out the data of `make run` under DATA_DIR:
#   package/  the packaged assets (UNITY_STREAMING_ASSETS): a full package of version 1.0.0 with
#             the game's assembly and an item table, each Zstandard-compressed
#   cdn/      what the CDN stand-in serves: the server list, version CDN_VERSION of the resources
#             (the item table changed, stored raw) and the footstep endpoint
# The persistent folder is left alone. Variables: PORT (8642), CDN_VERSION (1.0.1) and
# UPDATE_MB (0: the changed item table is a few bytes; N: it is N MB).
# usage: make-data.sh <Assembly-CSharp.dll> <DATA_DIR>
set -euo pipefail

dll=$1
data=$2
port=${PORT:-8642}
cdn_version=${CDN_VERSION:-1.0.1}
update_mb=${UPDATE_MB:-0}
server=http://127.0.0.1:$port

package=$data/package
cdn=$data/cdn
resources=$cdn/_AssetBundles/Android

rm -rf "$package" "$cdn"
mkdir -p "$package/AssetBundles" "$resources/AssetBundles/tables" "$cdn/platform/api/getClient" "$data/persistent"

# One manifest line: key,size,md5 of the uncompressed file.
entry() {
    echo "$1,$(stat -c %s "$2"),$(md5sum < "$2" | cut -d' ' -f1)"
}

# The package: version, full-package sign, manifest and the compressed files.
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cp "$dll" "$work/Assembly-CSharp.bytes"
echo "Item table of version 1.0.0" > "$work/items.bytes"
zstd -q -f "$work/Assembly-CSharp.bytes" -o "$package/AssetBundles/Assembly-CSharp.bytes"
mkdir -p "$package/AssetBundles/tables"
zstd -q -f "$work/items.bytes" -o "$package/AssetBundles/tables/items.bytes"
printf '1.0.0\n202501011200\n' > "$package/version.bytes"
printf '0\n' > "$package/sign.bytes"
{
    echo 0
    echo 2
    entry Assembly-CSharp.bytes "$work/Assembly-CSharp.bytes"
    entry tables/items.bytes "$work/items.bytes"
} > "$package/manifest.bytes"

# The server list: hot update and footstep servers for the inner and the outer network.
{
    echo "{\"ID\":1,\"Name\":\"HotUpdate Inner\",\"Address\":\"$server\",\"Type\":0,\"NetworkType\":0}"
    echo "{\"ID\":2,\"Name\":\"HotUpdate Outer\",\"Address\":\"$server\",\"Type\":0,\"NetworkType\":1}"
    echo "{\"ID\":3,\"Name\":\"Footstep Inner\",\"Address\":\"$server\",\"Type\":1,\"NetworkType\":0}"
    echo "{\"ID\":4,\"Name\":\"Footstep Outer\",\"Address\":\"$server\",\"Type\":1,\"NetworkType\":1}"
} > "$cdn/firstpass_serverlist.bytes"

# The CDN's version: the item table changed, stored raw under its key.
items=$resources/AssetBundles/tables/items.bytes
echo "Item table of version $cdn_version" > "$items"
if [ "$update_mb" -gt 0 ]; then
    truncate -s "${update_mb}M" "$items"
fi
printf '%s\n202501021200\n' "$cdn_version" > "$resources/version.bytes"
{
    echo 0
    echo 2
    entry Assembly-CSharp.bytes "$work/Assembly-CSharp.bytes"
    entry tables/items.bytes "$items"
} > "$resources/manifest.bytes"
echo "Version $cdn_version: a new item table." > "$resources/updatecontent.bytes"

# The footstep endpoint answers 200.
echo ok > "$cdn/platform/api/getClient/index.html"

echo "Data: package 1.0.0 in $package, CDN version $cdn_version in $cdn (item table $(stat -c %s "$items") bytes)."
