// Blank placeholder for the BoatFishingLine shader (the captain's fishing line drawn over the hull).
