// Blank placeholder for the BoatFishSchools shader (the fish schools swimming around the boat).
