// Stand-in for the game's global event hub (global namespace): the game's own moments (an item
// consumed or thrown, a crate opened) raise these, and listeners may subscribe.
using System;
using System.Runtime.CompilerServices;

public static class GlobalEvents
{
    public static Action<Item, Character> OnItemConsumed;
    public static Action<Item> OnItemThrown;
    public static Action<Luggage, Character> OnLuggageOpened;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerItemConsumed(Item item, Character character) => OnItemConsumed?.Invoke(item, character);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerItemThrown(Item item) => OnItemThrown?.Invoke(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerLuggageOpened(Luggage luggage, Character character) => OnLuggageOpened?.Invoke(luggage, character);
}
