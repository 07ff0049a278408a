// Blank placeholder for the CardenPlacementIndicator shader (the dashed placement circle and the mushroom hint glow).
