"""Stand-in for the desktop app (an outside program): records that it was started, its arguments
and its working folder, in started.txt in that folder, and does nothing else."""
import os
import sys

with open("started.txt", "w", encoding="utf-8") as record:
    record.write("\n".join([*sys.argv, os.getcwd()]) + "\n")
