// Blank placeholder for the UI/PhotoDevelopment shader (an undeveloped polaroid's grey cover, its reveal and sheen).
