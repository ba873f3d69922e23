#!/usr/bin/env python3
"""Run on the Beacon as root by Companion's "Save Server": rewrites enrollment.json with the
scoring server given, keeping the Beacon's beaconId and displayId."""
import argparse
import json
import os
import sys
import tempfile

ENROLLMENT = "/var/lib/pelneno-beacon/enrollment.json"

parser = argparse.ArgumentParser()
for name in ("--server", "--server-id", "--beacon-id", "--port", "--folder", "--previous-server-id"):
    parser.add_argument(name, required=True, type=int if name == "--port" else str)
args = parser.parse_args()

with open(ENROLLMENT, encoding="utf-8") as file:
    enrollment = json.load(file)
# The file must still be the one Companion read: the same Beacon and the same previous server.
if enrollment.get("beaconId") != args.beacon_id:
    sys.exit("The Beacon identity does not match the selected Beacon.")
if (enrollment.get("serverId") or "") != args.previous_server_id:
    sys.exit("The Beacon's server changed during setup. Reopen setup and try again.")
enrollment.update(nexusAddress=args.server, nexusPort=args.port, nexusFolder=args.folder, serverId=args.server_id)
# A temporary file beside it is renamed over it, so a reader never sees a partial file.
handle, temp = tempfile.mkstemp(dir=os.path.dirname(ENROLLMENT), prefix=".enrollment-")
with os.fdopen(handle, "w", encoding="utf-8") as file:
    json.dump(enrollment, file, indent=2)
    file.flush()
    os.fsync(file.fileno())
os.chmod(temp, os.stat(ENROLLMENT).st_mode & 0o777)
os.replace(temp, ENROLLMENT)
