/*
 * Tests the static overlay library by building its canvas, drawing the toast, panel and
 * class-intro blocks, and checking the resulting object tree and layout numbers. A test first
 * creates font assets for the font lookup to find, then calls Ensure, the Set methods and the
 * settings in sequence. The helpers find blocks and texts by name among every live object. Because
 * the library keeps static state, the constructor clears that state and every object before each
 * test.
 */
using System.Collections.Generic;
using System.Linq;
using PeakNativeUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The library's classes are static, so every test is in this one class and they run one at a time.
public class NativeUiTests
{
    /// <summary>
    /// Runs before every test so that a canvas, remembered versions, settings or a cached font from
    /// an earlier test cannot change the result of this one.
    /// </summary>
    public NativeUiTests()
    {
        NativeOverlay.Dispose();
        // FindObjectsOfTypeAll also returns assets such as fonts, so fonts made by earlier tests
        // are destroyed and cannot be picked up by the font lookup.
        foreach (var o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
        // Resets the clock and screen size that the overlay reads for its one-second wait and for
        // its sizes; the numbers asserted below assume 1920 by 1080.
        Time.time = 0f; Screen.width = 1920; Screen.height = 1080;
        NativeOverlay.LineSpacing = 60f; NativeOverlay.PanelWidthFraction = 0.72f; NativeOverlay.FontSizeDivisor = 34f;
    }

    private static TMP_FontAsset Font(string name, string characters)
    {
        // Adding characters is what makes a font count as having a glyph, and the name lets tests
        // match the named font sources.
        var font = new TMP_FontAsset { name = name };
        font.TryAddCharacters(characters);
        return font;
    }

    /// <summary>
    /// Single throws on no match or on several, so this also checks that the overlay built each
    /// block exactly once.
    /// </summary>
    private static RectTransform Block(string name) =>
        Resources.FindObjectsOfTypeAll<RectTransform>().Single(r => r.gameObject.name == name);

    /// <summary>
    /// Each block's text sits on a child of the block, so it is found through its parent's name.
    /// </summary>
    private static TextMeshProUGUI Text(string block) =>
        Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.transform.parent.gameObject.name == block);

    private static void Built()
    {
        // A font named "Daruma SDF" lets Ensure succeed at Time.time 0, unlike the font named
        // "Other" in the Ensure test, which is only taken once a second has passed.
        Font("Daruma SDF", "职");
        Assert.True(NativeOverlay.Ensure());
    }

    [Fact]
    public void Resolve_TakesTheFontsInOrder_OnlyWithTheProbeGlyph_AndKeepsTheAnswer()
    {
        // With no fonts at all the result is null, and the calls below still find fonts, so a null
        // result is not kept.
        Assert.Null(NativeFont.Resolve());
        var holder = Font("Holder", "a");
        // Holder has the glyph only through its fallback table, and it is returned ahead of
        // "Inner", which has the glyph itself.
        holder.fallbackFontAssetTable = new List<TMP_FontAsset> { Font("Inner", "职") };
        var daruma = Font("Daruma SDF", "职");
        Font("Daruma Latin", "a");
        var label = new GameObject("Name").AddComponent<PlayerName>();
        label.text = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        label.text.font = Font("Label", "职");
        FontFallbackSwapper.instance = new GameObject("Swapper").AddComponent<FontFallbackSwapper>();
        var main = FontFallbackSwapper.instance.mainBaseFont = Font("Main", "职");

        // Each Destroy below moves the answer to the next source: swapper main font, then player
        // label font, then "Daruma SDF", then any font with the glyph.
        Assert.Same(main, NativeFont.Resolve());
        UnityEngine.Object.Destroy(main);
        Assert.Same(label.text.font, NativeFont.Resolve());
        UnityEngine.Object.Destroy(label.text.font);
        Assert.Same(daruma, NativeFont.Resolve());
        UnityEngine.Object.Destroy(daruma);
        // The glyphless "Daruma Latin" is passed over; the holder has the glyph through its fallback.
        Assert.Same(holder, NativeFont.Resolve());
        // Holder is now the cached answer, so a newer main font with the glyph does not replace it
        // while holder still exists.
        FontFallbackSwapper.instance.mainBaseFont = Font("Main 2", "职");
        Assert.Same(holder, NativeFont.Resolve());
    }

    [Fact]
    public void Ensure_WaitsASecondForAFont_BuildsTheCanvas_AndRebuildsItOnceDestroyed()
    {
        // At Time.time 0 without a font, building fails.
        Assert.False(NativeOverlay.Ensure());
        var font = Font("Other", "职");
        // At 0.9 s the "Other" font is still refused, and at 1 s it is accepted.
        Time.time = 0.9f;
        Assert.False(NativeOverlay.Ensure());
        Time.time = 1f;
        Assert.True(NativeOverlay.Ensure());
        Assert.True(NativeOverlay.Ready);
        var canvas = Resources.FindObjectsOfTypeAll<Canvas>().Single();
        Assert.Equal("RollOfTheScout.NativeOverlay", canvas.gameObject.name);
        Assert.Equal(RenderMode.ScreenSpaceOverlay, canvas.renderMode);
        Assert.Equal(32000, canvas.sortingOrder);
        var images = Resources.FindObjectsOfTypeAll<Image>();
        // The blocks are created in this order, all directly under the canvas, and all use the
        // resolved font.
        Assert.Equal(new[] { "Toast", "ClassPanel", "ClassIntro" }, images.Select(i => i.gameObject.name));
        Assert.All(images, i => Assert.True(i.transform.parent == canvas.transform));
        Assert.All(images, i => Assert.Same(font, Text(i.gameObject.name).font));

        // Ready notices the destroyed canvas, and Ensure builds exactly one new canvas rather than
        // a second one.
        UnityEngine.Object.Destroy(canvas.gameObject);
        Assert.False(NativeOverlay.Ready);
        Time.time = 2f;
        Assert.True(NativeOverlay.Ensure());
        Assert.Single(Resources.FindObjectsOfTypeAll<Canvas>());
    }

    [Fact]
    public void SetToast_DrawsTopLeft_DropsBlankLines_HidesOnNone_AndSkipsARepeatedVersion()
    {
        Font("Daruma SDF", "职");
        // Drawing before Ensure builds nothing.
        NativeOverlay.SetToast(new[] { "a" });
        Assert.Empty(Resources.FindObjectsOfTypeAll<Canvas>());
        Assert.True(NativeOverlay.Ensure());

        NativeOverlay.SetToast(new[] { "已选择职业", "", "Second" });
        var toast = Block("Toast");
        Assert.True(toast.gameObject.activeSelf);
        Assert.Equal("已选择职业\nSecond", Text("Toast").text);
        Assert.Equal(FontStyles.Bold, Text("Toast").fontStyle);
        // The toast is 12 px in from the top-left corner. Its width is 0.45 of screen width, 864
        // px.
        Assert.Equal(new Vector2(12f, -12f), toast.anchoredPosition);
        Assert.Equal(1920 * 0.45f, toast.sizeDelta.x);
        // Worked total: 64 + 19.2 + 12 = 95.2 px, where the last 12 is padding.
        Assert.Equal(2 * 32 + 32 * 0.6 + 12, toast.sizeDelta.y, 3);    // two lines of 32 px, 60% spacing

        // Null input and all-blank input both hide the toast.
        NativeOverlay.SetToast(null);
        Assert.False(toast.gameObject.activeSelf);
        NativeOverlay.SetToast(new[] { "b" });
        NativeOverlay.SetToast(new[] { "", "" });
        Assert.False(toast.gameObject.activeSelf);

        // The second call repeats version 1 and is skipped. A versionless call in between means
        // version 1 is drawn again.
        NativeOverlay.SetToast(new[] { "a" }, 1);
        NativeOverlay.SetToast(new[] { "b" }, 1);
        Assert.Equal("a", Text("Toast").text);
        NativeOverlay.SetToast(new[] { "b" });
        NativeOverlay.SetToast(new[] { "a" }, 1);
        Assert.Equal("a", Text("Toast").text);
    }

    [Fact]
    public void SetPanel_DrawsTopRightWithAGoldTitle_AndHidingItHidesTheIntroAndForgetsTheVersion()
    {
        Built();
        NativeOverlay.SetPanel("职业", new[] { "x", "", "y" }, true);
        var panel = Block("ClassPanel");
        // The title is wrapped in gold bold tags, and the blank line is dropped from the body.
        Assert.Equal("<color=#FFE666><b>职业</b></color>\nx\ny", Text("ClassPanel").text);
        Assert.Equal(new Vector2(-12f, -12f), panel.anchoredPosition);
        Assert.Equal(1920 * 0.72f, panel.sizeDelta.x);

        // A repeated version 3 leaves the first text in place.
        NativeOverlay.SetPanel("t", new[] { "a" }, true, 3);
        NativeOverlay.SetPanel("t", new[] { "b" }, true, 3);
        Assert.EndsWith("a", Text("ClassPanel").text);
        NativeOverlay.SetClassIntro("i", new[] { "c" }, true);
        // Hiding the panel also hides the intro. It clears the stored version, so the same version
        // 3 draws "b" afterwards.
        NativeOverlay.SetPanel("t", new[] { "b" }, false, 3);
        Assert.False(panel.gameObject.activeSelf);
        Assert.False(Block("ClassIntro").gameObject.activeSelf);
        NativeOverlay.SetPanel("t", new[] { "b" }, true, 3);
        Assert.EndsWith("b", Text("ClassPanel").text);

        NativeOverlay.SetClassIntro("i", new[] { "c" }, true);
        NativeOverlay.SetPanelHidden();
        Assert.False(panel.gameObject.activeSelf);
        Assert.False(Block("ClassIntro").gameObject.activeSelf);
        NativeOverlay.SetPanel("t", new[] { "b" }, true, 3);
        Assert.True(panel.gameObject.activeSelf);
    }

    [Fact]
    public void SetClassIntro_SitsUnderThePanel_IsPlacedOnEveryShownCall_AndHides()
    {
        Built();
        var intro = Block("ClassIntro");
        NativeOverlay.SetPanelHidden();                     // blocks start shown, with a placeholder size
        NativeOverlay.SetClassIntro("介绍", new[] { "a" }, true, 1);
        // With the panel hidden its height counts as 0, so y = -(12 + 0 + 8) = -20.
        Assert.Equal(new Vector2(-12f, -20f), intro.anchoredPosition);
        Assert.Equal(1920 * 0.40f, intro.sizeDelta.x);

        NativeOverlay.SetPanel("t", new[] { "l1", "l2" }, true);
        // Version 1 repeats, so the text keeps its old title. The block is still moved below the
        // now two-line panel.
        NativeOverlay.SetClassIntro("other", new[] { "b" }, true, 1);
        Assert.StartsWith("<color=#FFE666><b>介绍", Text("ClassIntro").text);
        Assert.Equal(-(12f + Block("ClassPanel").sizeDelta.y + 8f), intro.anchoredPosition.y);

        // Hiding clears the intro's version, so the same version 1 now redraws with "other".
        NativeOverlay.SetClassIntroHidden();
        Assert.False(intro.gameObject.activeSelf);
        NativeOverlay.SetClassIntro("other", new[] { "b" }, true, 1);
        Assert.StartsWith("<color=#FFE666><b>other", Text("ClassIntro").text);
        NativeOverlay.SetClassIntro("other", new[] { "b" }, false);
        Assert.False(intro.gameObject.activeSelf);
    }

    [Fact]
    public void Dispose_DestroysTheTree_AndTheNextEnsureBuildsAtOnce()
    {
        Built();
        // After Dispose no RectTransform remains, and Ensure builds again at the same Time.time
        // without waiting.
        NativeOverlay.Dispose();
        Assert.False(NativeOverlay.Ready);
        Assert.Empty(Resources.FindObjectsOfTypeAll<RectTransform>());
        Assert.True(NativeOverlay.Ensure());
    }

    [Fact]
    public void Settings_ReachTheTexts_LineSpacingAtOnce_WidthAndFontSizeAtTheNextDraw()
    {
        Built();
        NativeOverlay.SetToast(new[] { "a" });
        NativeOverlay.SetPanel("t", new[] { "a" }, true);
        // The new line spacing reaches every existing text without a new draw call.
        NativeOverlay.LineSpacing = 100f;
        Assert.All(Resources.FindObjectsOfTypeAll<TextMeshProUGUI>(), t => Assert.Equal(100f, t.lineSpacing));

        NativeOverlay.PanelWidthFraction = 0.5f;
        // The panel keeps its 1382.4 px width until SetPanel runs again, which gives 0.5 × 1920 =
        // 960.
        Assert.Equal(1920 * 0.72f, Block("ClassPanel").sizeDelta.x);
        NativeOverlay.SetPanel("t", new[] { "a" }, true);
        Assert.Equal(960f, Block("ClassPanel").sizeDelta.x);

        Assert.Equal(32f, Text("Toast").fontSize);          // 1080 / 34 rounds to 32
        // A zero divisor is refused and the previous 34 is kept.
        NativeOverlay.FontSizeDivisor = 0f;
        Assert.Equal(34f, NativeOverlay.FontSizeDivisor);
        NativeOverlay.FontSizeDivisor = 54f;
        // The new divisor takes effect only at the next toast draw, 1080 / 54 = 20.
        Assert.Equal(32f, Text("Toast").fontSize);
        NativeOverlay.SetToast(new[] { "a" });
        Assert.Equal(20f, Text("Toast").fontSize);
        Screen.height = 480;                                // 480 / 54 rounds to 9, raised to 16
        NativeOverlay.SetToast(new[] { "a" });
        Assert.Equal(16f, Text("Toast").fontSize);
        Screen.width = 1000;                                // width alone changes, same content
        NativeOverlay.SetToast(new[] { "a" });
        // The toast width follows the new screen width, 0.45 × 1000 = 450.
        Assert.Equal(450f, Block("Toast").sizeDelta.x);
    }
}
