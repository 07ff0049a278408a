// Blank placeholder for the CardStoragePlacementGrid shader (the grid shown under a held storage box on a shelf).
