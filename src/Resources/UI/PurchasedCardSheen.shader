// Blank placeholder for the UI/PurchasedCardSheen shader (the shine over newly bought cards in the hand).
