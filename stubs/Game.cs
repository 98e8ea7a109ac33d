// Stand-in for the game's own classes that the library reads its font from.
using TMPro;
using UnityEngine;

/// <summary>The game's font swapper; its main base font is the game's Chinese font.</summary>
public class FontFallbackSwapper : MonoBehaviour
{
    public static FontFallbackSwapper instance;
    public TMP_FontAsset mainBaseFont;
}

/// <summary>A player's name label.</summary>
public class PlayerName : MonoBehaviour
{
    public TextMeshProUGUI text;
}
