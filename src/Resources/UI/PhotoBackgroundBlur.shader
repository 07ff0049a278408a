// Blank placeholder for the UI/PhotoBackgroundBlur shader (the soft blur behind a photo opened in the gallery).
