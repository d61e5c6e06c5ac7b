#!/usr/bin/env bash
# Installs what a new machine lacks to build, run and test FolderLaunch: Mono with Windows Forms,
# Xvfb, and the system fonts "Noto Sans SC" and "Cascadia Mono". Safe to run again.
set -euo pipefail
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil xvfb xauth woff2 fontconfig"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $missing >/dev/null
fi
fonts=/usr/local/share/fonts/folderlaunch
if [ ! -f "$fonts/NotoSansSC_700Bold.ttf" ] || [ ! -f "$fonts/cascadia-mono-latin-700-normal.ttf" ]; then
  work=$(mktemp -d)
  (cd "$work" && npm pack --silent @expo-google-fonts/noto-sans-sc @fontsource/cascadia-mono >/dev/null && for t in *.tgz; do tar xzf "$t"; done)
  mkdir -p "$fonts"
  cp "$work"/package/400Regular/NotoSansSC_400Regular.ttf "$work"/package/700Bold/NotoSansSC_700Bold.ttf "$fonts"/
  for w in 400 700; do
    cp "$work/package/files/cascadia-mono-latin-$w-normal.woff2" "$work"/
    woff2_decompress "$work/cascadia-mono-latin-$w-normal.woff2" >/dev/null
    cp "$work/cascadia-mono-latin-$w-normal.ttf" "$fonts"/
  done
  rm -rf "$work"
  fc-cache -f >/dev/null
fi
