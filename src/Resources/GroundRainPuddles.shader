// Blank placeholder for the GroundRainPuddles shader (the puddles that rain leaves on the ground).
