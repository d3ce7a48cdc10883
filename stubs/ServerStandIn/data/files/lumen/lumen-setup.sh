#!/bin/sh
# Sample installer of the stand-in catalogue (Ixtelin Lumen 1.0.0): installs into the folder given
# as its first argument a launcher and the uninstaller that the manifest names.
set -e
mkdir -p "$1"
printf '#!/bin/sh\necho "Ixtelin Lumen 1.0.0"\n' > "$1/lumen.sh"
printf '#!/bin/sh\nrm -rf "%s"\n' "$1" > "$1/uninstall.sh"
chmod +x "$1/lumen.sh" "$1/uninstall.sh"
