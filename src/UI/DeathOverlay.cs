/*
 * Draws a two-line panel over the game's death and loading screen while a PvP death is pending or
 * a preview runs, naming the killer and counting down whole seconds. LateUpdate drives everything
 * each frame. It reads the content from ModState.Death or the preview deadline and builds the
 * canvas lazily once a game font can be found. It then matches the game canvas's sort order and
 * scale and rewrites the text only when it changes. Any runtime exception switches the overlay off
 * for the rest of the session, and a failed build is never retried.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PvPRespawnTimer.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace PvPRespawnTimer.UI;

/// <summary>
/// Overlay text below the death screen. Shows while ModState.Death.Pending or preview mode is active.
/// </summary>
internal sealed class DeathOverlay : MonoBehaviour
{
    /// <summary>
    /// Localization tokens: the leading $ marks a key for the game's Localize, matching the keys
    /// that AddLocalization registers without it.
    /// </summary>
    private const string KilledByToken = "$pvprt_killed_by";
    private const string CountdownToken = "$pvprt_respawning_in";

    private const float NameFontSize = 46f;
    private const float CountdownFontSize = 34f;
    private const float VerticalAnchor = 0.62f;

    private static DeathOverlay _instance;

    private GameObject _root;
    private Canvas _canvas;
    private CanvasScaler _scaler;
    private TextMeshProUGUI _nameLine;
    private TextMeshProUGUI _countdownLine;

    /// <summary>
    /// Three stop flags: _buildFailed ends build attempts, _outlineDone makes the outline a
    /// one-time step, and _disabled ends all updates after an exception.
    /// </summary>
    private bool _buildFailed;
    private bool _outlineDone;
    private bool _disabled;

    /// <summary>
    /// The Hud last seen by SyncWithGameCanvas and the game canvas found under it. A new Hud
    /// instance triggers a fresh lookup.
    /// </summary>
    private Hud _hudSeen;
    private Canvas _gameCanvas;

    private string _shownName;
    /// <summary>
    /// Starts at int.MinValue, so the first countdown shown differs from it and is written.
    /// </summary>
    private int _shownSeconds = int.MinValue;
    /// <summary>
    /// Localized templates, fetched lazily in SetText and dropped by Hide, so the next showing
    /// re-reads the current language.
    /// </summary>
    private string _killedByTemplate;
    private string _countdownTemplate;
    /// <summary>
    /// Clock time at which a preview ends; -1 means no preview.
    /// </summary>
    private double _previewUntil = -1;

    public static void Register()
    {
        // Translations are registered before the headless check, so they exist on every process.
        AddLocalization();
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return; // -batchmode -nographics: no canvases, nobody sees it anyway
        }

        // The holder survives scene loads, and the overlay canvas is later built as its child, so
        // it lives for the whole session.
        var holder = new GameObject("PvPRT_DeathOverlay");
        Object.DontDestroyOnLoad(holder);
        _instance = holder.AddComponent<DeathOverlay>();
    }

    /// <summary>Shows the overlay for the given seconds regardless of state.</summary>
    public static bool Preview(double seconds)
    {
        if (_instance == null)
        {
            return false;
        }
        // Zero or negative seconds cancels a preview. For example, at clock 100 a 5-second preview
        // runs until 105.
        _instance._previewUntil = seconds > 0 ? ModState.Clock.Now + seconds : -1;
        return true;
    }

    public static string Describe()
    {
        if (_instance == null)
        {
            return "not created (no graphics)";
        }
        if (_instance._disabled)
        {
            return "off after an error (see log)";
        }
        if (_instance._root == null)
        {
            return _instance._buildFailed ? "build failed (see log)" : "not built yet";
        }
        return $"visible={_instance._root.activeSelf}, sortingOrder={_instance._canvas.sortingOrder}, " +
               $"scale={_instance._scaler.scaleFactor:0.###}, font={(_instance._nameLine.font != null ? _instance._nameLine.font.name : "none")}";
    }

    private static void AddLocalization()
    {
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        localization.AddTranslation("English", new System.Collections.Generic.Dictionary<string, string>
        {
            { "pvprt_killed_by", "Killed by {name}" },
            { "pvprt_respawning_in", "Respawning in {seconds}" }
        });
    }

    private void LateUpdate()
    {
        if (_disabled)
        {
            return;
        }
        try
        {
            // Hide runs on every frame with nothing to show, but only acts when the panel is
            // visible.
            if (!TryGetContent(out string name, out int seconds))
            {
                Hide();
                return;
            }
            // Content is checked first, so no build or font search is attempted until there is
            // something to show.
            if (!EnsureBuilt())
            {
                return;
            }
            SyncWithGameCanvas();
            SetText(name, seconds);
            // Activation comes last, after the text and sort order are set, so the first visible
            // frame is already correct. The outline is applied on that first showing.
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
                ApplyOutlineOnce();
                Log.Debug("Overlay shown: " + _nameLine.text + " / " + _countdownLine.text);
            }
        }
        catch (System.Exception exception)
        {
            // Any failure turns the overlay off for good. The hide is wrapped again so a second
            // exception cannot escape LateUpdate.
            _disabled = true;
            Log.Error("DeathOverlay failed; the overlay is off until the game restarts: " + exception);
            try
            {
                if (_root != null)
                {
                    _root.SetActive(false);
                }
            }
            catch (System.Exception)
            {
            }
        }
    }

    private bool TryGetContent(out string name, out int seconds)
    {
        name = null;
        seconds = 0;
        Hud hud = Hud.instance;
        Game game = Game.instance;
        // Without a Hud or Game, or while the game shuts down, nothing is shown and any preview
        // deadline is left untouched.
        if (hud == null || game == null || game.IsShuttingDown())
        {
            return false;
        }

        PvpDeathState death = ModState.Death;
        // A real pending death takes priority over a running preview.
        if (death.Pending)
        {
            name = death.KillerName;
            seconds = death.SecondsLeftDisplay;
            return true;
        }

        if (_previewUntil > 0)
        {
            double left = _previewUntil - ModState.Clock.Now;
            if (left > 0)
            {
                name = "Preview";
                // Seconds round up, so 1.8 s left shows 2 and 0.2 s shows 1; the line never shows
                // 0 before the preview ends.
                seconds = (int)System.Math.Ceiling(left);
                return true;
            }
            _previewUntil = -1;
        }
        return false;
    }

    private void Hide()
    {
        if (_root != null && _root.activeSelf)
        {
            _root.SetActive(false);
            Log.Debug("Overlay hidden");
            _killedByTemplate = null;
            _countdownTemplate = null;
            // Nothing stale carries into the next death: the text is re-set once it is visible again.
            _shownName = null;
            _shownSeconds = int.MinValue;
        }
    }

    private bool EnsureBuilt()
    {
        if (_root != null)
        {
            return true;
        }
        if (_buildFailed)
        {
            return false;
        }

        // A missing font marks the build as failed for the session, so the search is not repeated
        // every frame.
        TMP_FontAsset font = FindGameFont();
        if (font == null)
        {
            _buildFailed = true;
            Log.Warning("DeathOverlay: no game TextMeshPro font found; the Killed by / countdown overlay is disabled.");
            return false;
        }

        // Built and configured while inactive: the layout rebuild and side effects happen once, when the panel is enabled.
        var panel = new GameObject("PvPRT_DeathOverlayCanvas", typeof(RectTransform));
        // Fields are assigned only after every component is created, so a non-null _root means all
        // of them exist. On failure the partial panel is destroyed.
        try
        {
            panel.SetActive(false);
            panel.transform.SetParent(transform, false);

            var canvas = panel.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            var scaler = panel.AddComponent<CanvasScaler>();
            // Constant pixel size, combined with a scale factor that SyncWithGameCanvas copies
            // from the game canvas, makes the overlay scale like the game UI.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

            Transform box = BuildPanel(panel.transform);
            // The lines sit 26 units above and 32 below the panel centre inside the 150-unit box.
            TextMeshProUGUI nameLine = CreateLine(box, "KilledBy", font, NameFontSize, new Color(1f, 0.62f, 0.45f), 26f);
            TextMeshProUGUI countdownLine = CreateLine(box, "Countdown", font, CountdownFontSize, Color.white, -32f);

            _canvas = canvas;
            _scaler = scaler;
            _nameLine = nameLine;
            _countdownLine = countdownLine;
            _root = panel;
        }
        catch (System.Exception exception)
        {
            Object.Destroy(panel);
            _buildFailed = true;
            Log.Error("DeathOverlay: building the overlay failed; it stays off until the game restarts: " + exception);
            return false;
        }

        Log.Info("DeathOverlay built (font " + font.name + ")");
        return true;
    }

    /// <summary>The dim box behind the two lines, so the text holds its contrast over a bright death screen.</summary>
    private static Transform BuildPanel(Transform parent)
    {
        var box = new GameObject("Panel", typeof(RectTransform));
        box.transform.SetParent(parent, false);
        var rect = (RectTransform)box.transform;
        // Both anchors share one point, so the box keeps a fixed 1000 by 150 size in canvas units
        // instead of stretching with the screen.
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, VerticalAnchor);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(1000f, 150f);
        rect.anchoredPosition = Vector2.zero;

        var background = box.AddComponent<Image>();
        background.color = new Color(0f, 0f, 0f, 0.45f);
        background.raycastTarget = false;
        return box.transform;
    }

    /// <summary>Applied once, when the overlay first becomes visible: materializes TMP material instances.</summary>
    private void ApplyOutlineOnce()
    {
        if (_outlineDone)
        {
            return;
        }
        _outlineDone = true;
        try
        {
            TextMeshProUGUI[] lines = { _nameLine, _countdownLine };
            foreach (TextMeshProUGUI line in lines)
            {
                // A failure here only costs the outline. The flag is set first, so the outline is
                // never retried.
                line.outlineWidth = 0.2f;
                line.outlineColor = new Color32(0, 0, 0, 255);
            }
        }
        catch (System.Exception exception)
        {
            Log.Warning("DeathOverlay: text outline unavailable, showing without it: " + exception.Message);
        }
    }

    private static TextMeshProUGUI CreateLine(Transform parent, string objectName, TMP_FontAsset font, float size, Color color, float y)
    {
        var holder = new GameObject(objectName, typeof(RectTransform));
        holder.transform.SetParent(parent, false);
        var rect = (RectTransform)holder.transform;
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(1000f, 60f);
        rect.anchoredPosition = new Vector2(0f, y);

        var text = holder.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        // Rich text is off, so any markup inside a name is shown literally rather than
        // interpreted.
        text.richText = false;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// The game UI font. Prefer the death/loading screen's own components; otherwise any loaded font that looks like the
    /// game's (Averia Serif Libre fantasy).
    /// </summary>
    private static TMP_FontAsset FindGameFont()
    {
        // Search order: loading screen texts, then all Hud texts including inactive ones, then any
        // loaded font asset with Averia in its name, then the first font asset found. The result
        // is null only when no font asset is loaded.
        Hud hud = Hud.instance;
        if (hud != null)
        {
            if (hud.m_loadingScreen != null)
            {
                TMP_FontAsset fromLoading = FirstFont(hud.m_loadingScreen.GetComponentsInChildren<TMP_Text>(true));
                if (fromLoading != null)
                {
                    return fromLoading;
                }
            }
            TMP_FontAsset fromHud = FirstFont(hud.GetComponentsInChildren<TMP_Text>(true));
            if (fromHud != null)
            {
                return fromHud;
            }
        }

        TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        foreach (TMP_FontAsset asset in all)
        {
            if (asset != null && asset.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return asset;
            }
        }
        return all.Length > 0 ? all[0] : null;
    }

    private static TMP_FontAsset FirstFont(TMP_Text[] texts)
    {
        foreach (TMP_Text text in texts)
        {
            if (text != null && text.font != null)
            {
                return text.font;
            }
        }
        return null;
    }

    /// <summary>
    /// Follows the loading screen's canvas: the sorting order is re-read whenever the Hud changes, the scale factor every frame.
    /// </summary>
    private void SyncWithGameCanvas()
    {
        Hud hud = Hud.instance;
        if (hud != _hudSeen)
        {
            _hudSeen = hud;
            // The lookup starts at the loading screen and walks up to its nearest Canvas,
            // including inactive ones.
            _gameCanvas = hud != null && hud.m_loadingScreen != null ? hud.m_loadingScreen.GetComponentInParent<Canvas>(true) : null;
            int sorting = 0;
            if (_gameCanvas != null)
            {
                Canvas root = _gameCanvas.rootCanvas;
                // The overlay sorts one above the higher of the canvas and its root, capped at the
                // 16-bit maximum. For example, orders 10 and 5 give 11, and no canvas gives 1.
                sorting = System.Math.Max(_gameCanvas.sortingOrder, root.sortingOrder);
                Log.Info($"DeathOverlay: loading screen canvas '{_gameCanvas.name}' (root '{root.name}', {root.renderMode}, " +
                         $"sortingOrder {_gameCanvas.sortingOrder}/{root.sortingOrder}, scale {root.scaleFactor:0.###}); " +
                         $"overlay sortingOrder {System.Math.Min(sorting + 1, short.MaxValue)}");
            }
            else
            {
                Log.Warning("DeathOverlay: loading screen canvas not found; using sortingOrder 1 and scale 1");
            }
            _canvas.sortingOrder = System.Math.Min(sorting + 1, short.MaxValue);
        }

        // Differences under 0.0001 are not reassigned, and scales at or below 0.01 are ignored,
        // keeping the last usable value.
        float scale = _gameCanvas != null ? _gameCanvas.rootCanvas.scaleFactor : 1f;
        if (scale > 0.01f && System.Math.Abs(_scaler.scaleFactor - scale) > 0.0001f)
        {
            _scaler.scaleFactor = scale;
        }
    }

    private void SetText(string name, int seconds)
    {
        // Templates are localized once per showing. If no Localization instance exists they stay
        // null and are retried the next frame.
        if (_killedByTemplate == null || _countdownTemplate == null)
        {
            Localization loc = Localization.instance;
            _killedByTemplate = loc != null ? loc.Localize(KilledByToken) : null;
            _countdownTemplate = loc != null ? loc.Localize(CountdownToken) : null;
        }

        // Text is reassigned only when the name or the whole-second value changes, not on every
        // frame.
        if (!string.Equals(name, _shownName))
        {
            _nameLine.text = DeathOverlayText.KilledBy(_killedByTemplate, name);
            _shownName = name;
        }
        if (seconds != _shownSeconds)
        {
            _countdownLine.text = DeathOverlayText.Countdown(_countdownTemplate, seconds);
            _shownSeconds = seconds;
        }
    }
}
