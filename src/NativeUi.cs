/*
 * Draws three text blocks on a screen-space TextMeshPro overlay: a top-left notice, a top-right
 * panel, and a class intro placed under the panel. The font is a CJK-capable font found among the
 * game's loaded assets. NativeFont.Resolve searches its candidates in priority order and caches
 * the first match. NativeOverlay.Ensure calls it, makes at most one attempt per second while it
 * fails, and builds the canvas tree once it succeeds. The Set methods join lines into rich text
 * and hand it to SetBlock, which skips relayout when content, font size and screen size are
 * unchanged. An optional caller version can skip a refresh even earlier.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakNativeUi;

/// <summary>
/// 游戏自带、确认含中文字符的 TMP 字体资源（优先 FontFallbackSwapper.mainBaseFont，
/// 其次玩家名标签上的字体、名称含 "Daruma" 的字体、任意含中文的字体、TMP 默认字体）。解析一次后缓存。
/// 字体 asset 对象是进程内长期存活的，直接缓存安全。
/// </summary>
public static class NativeFont
{
    /// <summary>
    /// Only a non-null result is stored, so a failed search is repeated in full on the next call.
    /// </summary>
    private static TMP_FontAsset _resolved;

    /// <summary>返回可用的中文 TMP 字体资源；找不到返回 null。结果缓存，多次调用开销近零。</summary>
    public static TMP_FontAsset Resolve()
    {
        if (_resolved != null) return _resolved;                       // 已缓存
        // Each source has its own try block, so an exception in one lookup moves on to the next
        // candidate instead of ending the search.
        try
        {
            var swap = FontFallbackSwapper.instance;                   // 游戏的字体替换组件
            if (swap != null && swap.mainBaseFont != null && HasCjk(swap.mainBaseFont))
                return _resolved = swap.mainBaseFont;                  // 主基础字体
        }
        catch { }
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects, so a label that is not on screen
            // still counts; the first label whose font passes HasCjk wins.
            foreach (var pn in Resources.FindObjectsOfTypeAll<PlayerName>())    // 玩家名标签上的字体
                if (pn != null && pn.text != null && HasCjk(pn.text.font)) return _resolved = pn.text.font;
        }
        catch { }
        // One pass collects two candidates: the first font whose name contains Daruma, whatever
        // its glyphs, and the first font that passes HasCjk.
        TMP_FontAsset daruma = null, anyCjk = null;
        try
        {
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null) continue;
                if (daruma == null && f.name != null && f.name.IndexOf("Daruma", StringComparison.OrdinalIgnoreCase) >= 0) daruma = f;
                if (anyCjk == null && HasCjk(f)) anyCjk = f;
                // The loop stops early once both slots are filled.
                if (daruma != null && anyCjk != null) break;
            }
        }
        catch { }
        // The Daruma candidate wins only if it has the character itself; otherwise the first CJK
        // font found is used.
        if (daruma != null && HasCjk(daruma)) return _resolved = daruma;            // 优先复用游戏主字体（字距一致）
        if (anyCjk != null) return _resolved = anyCjk;
        try
        {
            var def = TMP_Settings.defaultFontAsset;                   // TMP 的默认字体
            if (def != null && HasCjk(def)) return _resolved = def;
        }
        catch { }
        // Returning null leaves the cache empty, and Ensure treats that as not ready yet and
        // retries later.
        return null;
    }

    /// <summary>判断字体（含 fallback）是否含中文字符；出错时视为不含。</summary>
    private static bool HasCjk(TMP_FontAsset font)
    {
        // The second argument true makes HasCharacter search the fallback chain as well, so a font
        // that reaches the character only through a fallback still passes.
        try { return font != null && font.HasCharacter('职', true); }
        catch { return false; }
    }
}

/// <summary>
/// 原生 TMP 叠加层：一个 ScreenSpaceOverlay Canvas（高 sortingOrder）下的三个内容块
/// （顶部通知、右上面板、右上职业介绍），用游戏自带的中文 TMP 字体渲染文本。
/// 由调用方调用 Ensure 建立，再通过 SetToast / SetPanel / SetClassIntro 刷新内容。
/// </summary>
public static class NativeOverlay
{
    /// <summary>
    /// This is set only after Build returns; the Ready getter clears it once _root has been
    /// destroyed.
    /// </summary>
    private static bool _ready;                   // Canvas/字体就绪后为 true
    private static float _nextTry;                // 建立节流：1 秒内不重试
    private static GameObject _root;              // DontDestroyOnLoad 承载整棵 Canvas 树
    private static Block _toast;                  // 左上通知块
    private static Block _panel;                  // 右上面板块
    private static Block _intro;                  // 右上职业介绍块（位于面板下方）
    // 外部可调参数
    private static float _lineSpacing = 60f;       // TMP 行距（顶部通知 / 面板 / 职业介绍）
    /// <summary>行距；设置后即时应用到各内容块。</summary>
    public static float LineSpacing
    {
        get => _lineSpacing;
        set
        {
            if (Mathf.Approximately(_lineSpacing, value)) return;
            _lineSpacing = value;
            // This writes the spacing straight into the live text components and does not clear
            // LastContent the way the width and divisor setters do.
            ApplyLineSpacing();
        }
    }
    private static void ApplyLineSpacing()
    {
        if (_toast != null && _toast.Text != null) _toast.Text.lineSpacing = _lineSpacing;
        if (_panel != null && _panel.Text != null) _panel.Text.lineSpacing = _lineSpacing;
        if (_intro != null && _intro.Text != null) _intro.Text.lineSpacing = _lineSpacing;
    }

    private static float _panelWidthFraction = 0.72f; // 面板块宽占屏比
    /// <summary>面板宽度占屏比；设置后清面板排版缓存，下次刷新时重排。</summary>
    public static float PanelWidthFraction
    {
        get => _panelWidthFraction;
        set
        {
            if (Mathf.Approximately(_panelWidthFraction, value)) return;
            _panelWidthFraction = value;
            // Clearing LastContent defeats the SetBlock cache, so the next SetPanel call relays
            // out at the new width even with the same text; a repeated caller version still
            // returns before reaching SetBlock.
            if (_panel != null) { _panel.WidthFraction = value; _panel.LastContent = null; }
        }
    }
    /// <summary>
    /// Larger divisors give smaller text; the result is rounded and never goes below 16.
    /// </summary>
    private static float _fontSizeDivisor = 34f;   // 字号除数：fontSize = max(16, Screen.height / divisor)
    /// <summary>对外判定：叠加层是否可用（Canvas 被销毁后自动变为 false，下次 Ensure 重建）。</summary>
    public static bool Ready
    {
        get
        {
            // Unity's null check is true for a destroyed object, so a torn-down root resets
            // readiness and lets Ensure rebuild.
            if (_ready && _root == null) _ready = false;   // 被卸载：下次 Ensure 重建
            return _ready;
        }
    }

    /// <summary>缺省时建立 Canvas + 三个内容块（延迟建立：依赖游戏 TMP 字体库已就位）；返回当前是否可用。</summary>
    public static bool Ensure()
    {
        if (Ready) return true;
        if (Time.time < _nextTry) return false;
        // The next attempt time is set before trying, so a failed attempt waits one second.
        // Time.time is scaled time, so while timeScale is zero that wait never passes.
        _nextTry = Time.time + 1f;                      // 1 秒节流
        try
        {
            var font = NativeFont.Resolve();
            if (font == null) return false;             // 字体未就绪，下次重试
            Build(font);
            _ready = true;
            return true;
        }
        catch (Exception ex)                            // 绝不抛进宿主 Update 调用链
        {
            Debug.LogWarning("[PeakNativeUi] 创建原生字体叠加层失败（将回退旧绘制）：" + ex.Message);
            return false;
        }
    }

    /// <summary>顶部通知：传已分好行的本地化文本；null / 空 = 清空。</summary>
    public static void SetToast(IList<string> lines)
    {
        // Version -1 never matches the skip check, so every unversioned call reaches SetBlock and
        // relies only on its content cache.
        SetToast(lines, -1);
    }

    /// <summary>带版本的顶部通知：version 与上次相同（且非负）时跳过刷新。</summary>
    public static void SetToast(IList<string> lines, int version)
    {
        if (!Ready) return;
        var b = _toast; if (b == null) return;
        // For example, version 5 sent twice returns on the second call before any text is joined;
        // negative versions never skip.
        if (version >= 0 && version == b.LastVersion) return;
        // If the lines are empty or null, Join returns null and SetBlock hides the block.
        b.LastVersion = version; SetBlock(b, Join(lines, null), b.Bold);
    }

    /// <summary>右上面板：传标题 + 已分好行的本地化文本 + 可见性（关闭时传 false）。</summary>
    public static void SetPanel(string title, IList<string> lines, bool visible)
    {
        SetPanel(title, lines, visible, -1);
    }

    /// <summary>带版本的右上面板：version 与上次相同（且非负）时跳过刷新；隐藏时连带收起职业介绍块。</summary>
    public static void SetPanel(string title, IList<string> lines, bool visible, int version)
    {
        if (!Ready) return;
        var b = _panel;
        if (!visible)
        {
            // Hiding passes null content, which deactivates the block and clears its layout cache.
            SetBlock(b, null, b.Bold);
            // int.MinValue makes the next versioned call redraw even if it repeats the version
            // from before hiding. SetBlock has already cleared LastContent, but the version check
            // runs first.
            b.LastVersion = int.MinValue;
            // 面板关闭时职业介绍块连带收起
            SetBlock(_intro, null, _intro.Bold);
            _intro.LastVersion = int.MinValue;
            return;
        }
        if (version >= 0 && version == b.LastVersion) return;
        // The title becomes the first line of the joined text, ahead of the lines.
        b.LastVersion = version; SetBlock(b, Join(lines, title), b.Bold);
    }

    /// <summary>隐藏面板与职业介绍块，并清两块的 LastVersion。</summary>
    public static void SetPanelHidden()
    {
        if (!Ready) return;
        SetBlock(_panel, null, _panel.Bold);
        _panel.LastVersion = int.MinValue;
        SetBlock(_intro, null, _intro.Bold);
        _intro.LastVersion = int.MinValue;
    }

    /// <summary>右上职业介绍块：传标题 + 已分好行的本地化文本 + 可见性。</summary>
    public static void SetClassIntro(string title, IList<string> lines, bool visible)
    {
        SetClassIntro(title, lines, visible, -1);
    }

    /// <summary>带版本的右上职业介绍块；显示时再校正一次位置（顶在面板下方）。</summary>
    public static void SetClassIntro(string title, IList<string> lines, bool visible, int version)
    {
        if (!Ready) return;
        var b = _intro;
        if (!visible) { SetBlock(b, null, b.Bold); b.LastVersion = int.MinValue; return; }
        // Unlike SetPanel, a matching version does not return early, so PositionIntro still runs
        // on each visible call and follows changes in panel height.
        if (version < 0 || version != b.LastVersion) { b.LastVersion = version; SetBlock(b, Join(lines, title), b.Bold); }
        PositionIntro();
    }

    /// <summary>隐藏职业介绍块并清其 LastVersion。</summary>
    public static void SetClassIntroHidden()
    {
        if (!Ready) return;
        SetBlock(_intro, null, _intro.Bold);
        _intro.LastVersion = int.MinValue;
    }

    /// <summary>把职业介绍块顶到面板下方 8px 处（面板隐藏时顶到右上角）。</summary>
    private static void PositionIntro()
    {
        var b = _intro;
        if (b == null || b.Root == null) return;
        // An inactive block keeps its old position until the next visible SetClassIntro call moves
        // it.
        if (!b.Root.gameObject.activeSelf) return;     // 未激活时不动位置
        float panelH = 0f;
        if (_panel != null && _panel.Root != null && _panel.Root.gameObject.activeSelf)
            panelH = _panel.Root.sizeDelta.y;
        // For example, a panel 200 high puts the intro at y = -(12 + 200 + 8) = -220; with the
        // panel hidden it sits at -20. The x of -12 matches the right-hand margin.
        b.Root.anchoredPosition = new Vector2(-12f, -(12f + panelH + 8f));
    }

    /// <summary>销毁整棵 Canvas 树并重置状态。</summary>
    public static void Dispose()
    {
        // Unity runs Destroy at the end of the frame, but the fields below are cleared at once, so
        // Ready reads false right away.
        try { if (_root != null) UnityEngine.Object.Destroy(_root); }
        catch { }
        _root = null; _toast = null; _panel = null; _intro = null;
        // Resetting _nextTry lets the next Ensure rebuild without waiting for the one-second gap.
        _ready = false; _nextTry = 0f;
    }
    /// <summary>
    /// 尝试从系统 CJK 字体（黑体 / 微软雅黑）创建字体资源并加入 fallback 表；任何失败都静默跳过。
    /// </summary>
    private static void EnsureCjkFallback(TMP_FontAsset font)
    {
        if (font == null) return;
        try
        {
            // A missing table is created first so the Add below has a list to append to.
            if (font.fallbackFontAssetTable == null) font.fallbackFontAssetTable = new List<TMP_FontAsset>();
            foreach (var f in font.fallbackFontAssetTable)
                if (f != null && f.name == "RollOfTheScout.CJK") return;                    // 已添加
            string path = @"C:\Windows\Fonts\simhei.ttf";
            // If the first file is missing, the second path is tried; if neither exists, nothing
            // is added.
            if (!System.IO.File.Exists(path)) path = @"C:\Windows\Fonts\msyh.ttc";
            if (!System.IO.File.Exists(path)) return;
            // This is looked up by reflection as a public static overload taking one string; if
            // the loaded assembly has none, the step is skipped.
            MethodInfo createFromPath = typeof(TMP_FontAsset).GetMethod("CreateFontAsset", new Type[] { typeof(string) });
            if (createFromPath == null) return;
            var cjk = createFromPath.Invoke(null, new object[] { path }) as TMP_FontAsset;
            if (cjk == null) return;
            cjk.name = "RollOfTheScout.CJK";
            // This changes the shared font asset, so every text using this font gains the
            // fallback, not only the overlay.
            font.fallbackFontAssetTable.Add(cjk);
        }
        catch { }
    }
    /// <summary>一次性创建 Canvas 树与三个内容块。</summary>
    private static void Build(TMP_FontAsset font)
    {
        EnsureCjkFallback(font);                                              // 补充系统 CJK 字体作 fallback

        _root = new GameObject("RollOfTheScout.NativeOverlay", typeof(RectTransform));
        // The tree survives scene loads; an explicit Destroy is still noticed through the Ready
        // getter.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 32000;                  // 高于游戏自建的 Canvas，确保可见
        // The notice sits on the left, is 45% of the screen wide, and is bold; the panel takes its
        // width from the adjustable fraction.
        _toast = CreateBlock("Toast", font, rightSide: false, widthFraction: 0.45f, bold: true);
        _panel = CreateBlock("ClassPanel", font, rightSide: true, widthFraction: _panelWidthFraction, bold: false);
        _intro = CreateBlock("ClassIntro", font, rightSide: true, widthFraction: 0.40f, bold: false);
    }

    /// <summary>
    /// Makes a dark background Image whose anchor and pivot are both the top-left or top-right
    /// corner with a 12 px margin. A child text rect is pinned 10 px in and 6 px down. The starting
    /// 400 by 40 size is replaced on the first SetBlock.
    /// </summary>
    private static Block CreateBlock(string name, TMP_FontAsset font, bool rightSide, float widthFraction, bool bold)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_root.transform, false);
        var rect = go.GetComponent<RectTransform>();
        float pivotX = rightSide ? 1f : 0f;
        rect.anchorMin = rect.anchorMax = new Vector2(pivotX, 1f);
        rect.pivot = new Vector2(pivotX, 1f);
        rect.anchoredPosition = rightSide ? new Vector2(-12f, -12f) : new Vector2(12f, -12f);
        rect.sizeDelta = new Vector2(400f, 40f);
        var bg = go.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.6f);
        // Turning off raycasts on both the background and the text keeps the overlay from catching
        // pointer input meant for the game.
        bg.raycastTarget = false;

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(go.transform, false);
        var trect = textGo.GetComponent<RectTransform>();
        trect.anchorMin = trect.anchorMax = new Vector2(0f, 1f);
        trect.pivot = new Vector2(0f, 1f);
        trect.anchoredPosition = new Vector2(10f, -6f);
        var tmp = textGo.AddComponent<TextMeshProUGUI>();
        tmp.font = font;
        // Using the font's own material keeps the game's rendering look instead of the default
        // material.
        if (font.material != null) tmp.fontSharedMaterial = font.material;   // 原生材质/渲染状态
        tmp.raycastTarget = false;
        tmp.alignment = TextAlignmentOptions.TopLeft;
        tmp.textWrappingMode = TextWrappingModes.Normal;
        tmp.overflowMode = TextOverflowModes.Overflow;
        try
        {
            // This also sets enableWordWrapping when the TMP type exposes a writable property by
            // that name; otherwise it is silently skipped.
            var wrapProp = typeof(TextMeshProUGUI).GetProperty("enableWordWrapping");
            if (wrapProp != null && wrapProp.CanWrite) wrapProp.SetValue(tmp, true);
        }
        catch { }
        // New blocks take the current LineSpacing, so a value set before Ensure still applies.
        tmp.lineSpacing = LineSpacing; tmp.color = Color.white;
        tmp.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;

        // The block's GameObject starts active, showing its empty 400 by 40 background until the
        // first SetBlock call sizes or hides it.
        return new Block { Root = rect, Bg = bg, Text = tmp, WidthFraction = widthFraction, Bold = bold };
    }

    private static void SetBlock(Block b, string content, bool bold)
    {
        if (b == null || b.Root == null) return;
        if (string.IsNullOrEmpty(content))
        { if (b.Root.gameObject.activeSelf) b.Root.gameObject.SetActive(false); b.LastContent = null; return; }
        if (!b.Root.gameObject.activeSelf) b.Root.gameObject.SetActive(true);
        float size = CurrentFontSize();
        // Cache key is content, font size and screen size.
        if (content == b.LastContent && Mathf.Approximately(size, b.LastSize) && Screen.height == b.LastScreenHeight && Screen.width == b.LastScreenWidth) return;
        b.LastContent = content; b.LastSize = size; b.LastScreenHeight = Screen.height; b.LastScreenWidth = Screen.width;
        float width = Screen.width * b.WidthFraction;
        var text = b.Text;
        text.fontSize = size;
        text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        text.text = content;
        var trect = text.rectTransform;
        // The height is first set large so that wrapping is worked out only against the final
        // width; ForceMeshUpdate then makes preferredHeight reflect that wrapped layout.
        trect.sizeDelta = new Vector2(width - 20f, 4000f);
        text.ForceMeshUpdate();
        float height = text.preferredHeight;
        trect.sizeDelta = new Vector2(width - 20f, height);
        // For example, at 1920 px wide a 0.72 panel is 1382.4 wide with text 1362.4 wide, and text
        // 300 high gives a block 312 high.
        b.Root.sizeDelta = new Vector2(width, height + 12f);
    }

    private static float CurrentFontSize()
    {
        // For example, at 1080 px, 1080 / 34 ≈ 31.8 rounds to 32; at 480 px, 14.1 rounds to 14 and
        // is raised to 16.
        return Mathf.Max(16, Mathf.RoundToInt(Screen.height / _fontSizeDivisor));
    }
    /// <summary>字号除数：非正值或未变时忽略；改变后清排版缓存，下次刷新时生效。</summary>
    public static float FontSizeDivisor
    {
        get => _fontSizeDivisor;
        set
        {
            // Non-positive values are rejected, which keeps the division in CurrentFontSize from
            // producing infinite or negative sizes.
            if (Mathf.Approximately(_fontSizeDivisor, value) || value <= 0f) return;
            _fontSizeDivisor = value;
            // 仅清缓存、不立刻排版（让下次刷新统一应用）
            if (_toast != null) _toast.LastContent = null;
            if (_panel != null) _panel.LastContent = null;
            if (_intro != null) _intro.LastContent = null;
        }
    }

    /// <summary>把分行文本拼成富文本（首行标题金色加粗）；无内容返回 null。</summary>
    private static string Join(IList<string> lines, string title)
    {
        // It returns null only when there are no lines and no title; a title alone still produces
        // text.
        if ((lines == null || lines.Count == 0) && string.IsNullOrEmpty(title)) return null;
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(title)) sb.Append("<color=#FFE666><b>").Append(title).Append("</b></color>");
        if (lines != null)
            for (int i = 0; i < lines.Count; i++)
            {
                // Empty entries are skipped, so a newline goes only between non-empty parts. For
                // example, title A with lines "" and b gives the tagged A, a newline, then b.
                if (string.IsNullOrEmpty(lines[i])) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(lines[i]);
            }
        // If every line is empty and there is no title, the result is null, which hides the block.
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>内部块记录：每块一个 Image 背景 + 一个 TMP_Text + 排版缓存。</summary>
    private sealed class Block
    {
        /// <summary>
        /// This background rect's active state is the block's visibility, and its size is the whole
        /// block.
        /// </summary>
        public RectTransform Root;
        public Image Bg;
        public TextMeshProUGUI Text;
        public float WidthFraction;   // 块宽占屏比例
        public bool Bold;
        public string LastContent;    // 排版缓存：上次内容（与字号、屏幕宽高一起判定）
        public float LastSize;
        public int LastScreenHeight;
        public int LastScreenWidth;
        /// <summary>
        /// -1 is the value unversioned calls send; the hide paths store int.MinValue so any later
        /// version redraws.
        /// </summary>
        public int LastVersion = -1;  // 调用方传入的版本号
    }
}
