// Plays the game's part (a display and its Chinese font) and the caller's (the overlay's calls) on the
// stand-in engine, then prints every block the overlay drew.
using PeakNativeUi;
using TMPro;
using UnityEngine;

Screen.width = 1920; Screen.height = 1080;
var font = new TMP_FontAsset { name = "Daruma SDF" };
font.TryAddCharacters("已选择职业侦察兵医生速度体力行动迅速充沛按查看帮助");

if (!NativeOverlay.Ensure()) { System.Console.WriteLine("No Chinese font: the overlay is not built."); return; }
NativeOverlay.SetToast(new[] { "已选择职业：侦察兵", "", "Press F1 for help" });
NativeOverlay.SetPanel("职业：侦察兵", new[] { "速度 +20%", "Stamina +10" }, true);
NativeOverlay.SetClassIntro("侦察兵", new[] { "行动迅速，体力充沛。", "Scouts ahead of the team." }, true);

foreach (var text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
{
    var block = (RectTransform)text.transform.parent;
    System.Console.WriteLine($"{block.gameObject.name}: shown {block.gameObject.activeSelf}, size {block.sizeDelta}, at {block.anchoredPosition}");
    System.Console.WriteLine("  " + text.text.Replace("\n", "\n  "));
}
