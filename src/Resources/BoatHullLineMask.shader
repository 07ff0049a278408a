// Blank placeholder for the BoatHullLineMask shader (the hull mask that hides the fishing line behind the boat).
