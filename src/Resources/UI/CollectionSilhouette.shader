// Blank placeholder for the UI/CollectionSilhouette shader (the collections page draws its sticker silhouettes with it).
