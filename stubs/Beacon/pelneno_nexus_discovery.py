#!/usr/bin/env python3
"""Stand-in for pelneno_nexus_discovery.py, part of the Beacon's own software (a device), which this project does
not include. Companion uploads it during "Save Server"; the stand-in does nothing."""
import sys

print("pelneno_nexus_discovery.py: stand-in for the Beacon's own software; nothing to do.")
sys.exit(0)
