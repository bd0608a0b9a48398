#!/bin/bash
# Makes a firmware package (.pkg) the way the program reads one (src/Insight/FirmwareUpdate.cs): a zip of
# manifest.xml and the images, each entry encrypted with the password "PACKAGE_PASSWORD_SALT_PLACEHOLDER"
# followed by the package's file name (so a renamed package has a wrong password). Needs Info-ZIP zip.
# Usage: make_pkg.sh OUT.pkg RELEASE TYPE:TARGET:SUB-TARGET:IMAGE...
#   adapter: make_pkg.sh a.pkg R4.1 bootloader:pia1:UBOOT:u-boot.bin application:pia1:KERNEL:uImage \
#            application:pia1:FPGA:fpga.bin application:pia1:JFFS2:rootfs.jffs2
#   gate drive: make_pkg.sh gd.pkg R1.2 application:AP:STM32:app.bin   (type cpr for a CPLD file)
set -e
out=$(realpath -m "$1")
m="<pkg_manifest><release>$2</release>"
shift 2
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
for spec; do
	IFS=: read -r type target sub img <<< "$spec"
	cp "$img" "$dir/"
	m+="<file><name>$(basename "$img")</name><format>binary</format><type>$type</type><target>$target</target><sub-target>$sub</sub-target></file>"
done
echo "$m</pkg_manifest>" > "$dir/manifest.xml"
rm -f "$out"
cd "$dir" && zip -q -X -P "PACKAGE_PASSWORD_SALT_PLACEHOLDER$(basename "$out")" "$out" *
