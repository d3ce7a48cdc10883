#!/bin/sh
# Sample installer of the stand-in catalogue (Ixtelin Synapse 4.0.1): installs into the folder given
# as its first argument a launcher and the uninstaller that the manifest names.
set -e
mkdir -p "$1"
printf '#!/bin/sh\necho "Ixtelin Synapse 4.0.1"\n' > "$1/anne.sh"
printf '#!/bin/sh\nrm -rf "%s"\n' "$1" > "$1/uninstall.sh"
chmod +x "$1/anne.sh" "$1/uninstall.sh"
