# AlveNo example script.
#
# Import a script from the AlveNo ribbon (Import), pick it in the drop-down and click Run.
# The script runs with the workbook's connection already open, so it can read and write
# cells of the sheet that was active when it started. Python shell opens an interpreter
# connected the same way; Editor opens this file in IDLE.

print("Hello from AlveNo")
