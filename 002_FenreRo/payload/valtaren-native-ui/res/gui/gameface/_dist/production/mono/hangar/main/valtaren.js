/* Placeholder for the hangar page script of VALTAREN 1.2.1. */
