/*
 * Draws a charge display for the body each HUD instance watches. The display is either a half ring
 * around a stone icon or, when that body is selected for Gigantamax, a gauge, plus a keycap
 * showing the Mega binding once charge is full. Sprites load lazily on the first Build; when
 * bundle art is absent, procedurally drawn placeholders or fixed sprites stand in. Update drops
 * entries whose HUD or root is gone and hides the display in the excluded states. Otherwise it
 * eases a shown value toward the charge progress. LateUpdate and OnDisable drive a separate
 * passive HUD helper.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
namespace BlastoiseSurvivor {
// client-side charge display: charge ring with the stone (or the Gigantamax gauge),
// plus a key label once the charge is full.
public sealed class BlastoiseMegaHud : MonoBehaviour {
    Sprite stoneSprite, readySprite, frameSprite, fillSprite, keySprite;
    Sprite[] readyFrames, barReadyFrames, gmaxReadyFrames;
    /// <summary>
    /// Offset of the display root from the bottom-right corner of the HUD main container. It is
    /// read only in Build, so changing it moves displays built afterwards.
    /// </summary>
    internal static Vector2 Position = new Vector2(-150f, 255f);
    Sprite gmaxEmptySprite, gmaxFillSprite;
    Texture2D gmaxLiquidTexture;
    /// <summary>
    /// Load sets loaded at its start, so it runs once per component. usingBundle is true only when
    /// the stone, frame and fill sprites all came from the bundle.
    /// </summary>
    bool loaded, usingBundle;
    const float ImageSize = 128f;
    /// <summary>
    /// Tries a Sprite asset first, then a Texture2D of the same name wrapped as a centered sprite
    /// at 100 pixels per unit. It returns null when there is no bundle or neither asset exists.
    /// Only texMegaKeyFrame gets an 11-pixel border on every side, which the sliced keycap in Build
    /// relies on.
    /// </summary>
    static Sprite FromBundle(string name) {
        AssetBundle bundle = Plugin.AnimationBundle;
        if (!bundle) return null;
        Sprite sprite = bundle.LoadAsset<Sprite>(name);
        if (sprite) return sprite;
        Texture2D texture = bundle.LoadAsset<Texture2D>(name);
        return texture ? Sprite.Create(texture,
            new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f),
            100f, 0,
            SpriteMeshType.FullRect, name == "texMegaKeyFrame"
                ? new Vector4(11f, 11f, 11f, 11f) : Vector4.zero) : null;
    }
    void Load() {
        loaded = true;
        stoneSprite = FromBundle("texMegaStoneIcon");
        readySprite = FromBundle("texMegaStoneIconReady");
        frameSprite = FromBundle("texMegaBarFrame");
        fillSprite = FromBundle("texMegaBarFill");
        // If any of the three required sprites is absent, all four are replaced by placeholders,
        // so bundle and placeholder art never mix in the ring. The ready icon alone may fall back
        // to the plain stone.
        usingBundle = stoneSprite && frameSprite && fillSprite;
        if (!usingBundle) {
            // no bundle textures: procedural placeholders
            stoneSprite = MakeStone(false);
            readySprite = MakeStone(true);
            frameSprite = MakeArc(false);
            fillSprite = MakeArc(true);
        } else if (!readySprite) readySprite = stoneSprite;
        Sprite[] frames = new Sprite[12];
        bool complete = true;
        for (int i = 0; i < frames.Length; i++) {
            // Frames are named with a two-digit index, _00 through _11. A single absent frame
            // turns the whole animation off.
            frames[i] = FromBundle($"texMegaStoneIconReady_{i:00}");
            // The Sprite-to-bool conversion uses Unity's null check, so a destroyed sprite also
            // counts as absent.
            complete &= frames[i];
        }
        if (complete) readyFrames = frames;
        else Plugin.Log.LogWarning("MEGA_HUD_READY_ANIMATION_MISSING: using the fixed " +
            "ready icon; all 12 frames are required.");
        Sprite[] barFrames = new Sprite[12];
        bool barComplete = true;
        for (int i = 0; i < barFrames.Length; i++) {
            barFrames[i] = FromBundle($"texMegaBarFillReady_{i:00}");
            barComplete &= barFrames[i];
        }
        if (barComplete) barReadyFrames = barFrames;
        else Plugin.Log.LogWarning("MEGA_HUD_BAR_ANIMATION_MISSING: using the fixed fill; " +
            "all 12 frames are required.");
        keySprite = FromBundle("texMegaKeyFrame");
        gmaxEmptySprite = FromBundle("texGmaxIcon");
        gmaxFillSprite = FromBundle("texGmaxIconFill");
        // The Gigantamax ready animation needs all 24 frames, or none of them are used.
        Sprite[] gmax = new Sprite[24];
        for (int i = 0; i < gmax.Length; i++)
            gmax[i] = FromBundle($"texGmaxIconReady_{i:00}");
        if (gmax.All(sprite => (bool)sprite)) gmaxReadyFrames = gmax;
        else Plugin.Log.LogWarning("GMAX_HUD_READY_ANIMATION_MISSING: using the liquid HUD " +
            "at full charge.");
        gmaxLiquidTexture = Plugin.AnimationBundle
            ? Plugin.AnimationBundle.LoadAsset<Texture2D>("texGmaxIconLiquid") : null;
        // The liquid texture is read as a grid of 8 columns by 25 rows: 1024/8 and 3200/25 both
        // give 128-pixel cells. Update's uvRect math depends on that grid, so any other size is
        // refused.
        if (gmaxLiquidTexture && (gmaxLiquidTexture.width != 1024 || gmaxLiquidTexture.height != 3200))
            gmaxLiquidTexture = null;   // a stale reference bundle must not corrupt the HUD
        if (!gmaxLiquidTexture) Plugin.Log.LogWarning("GMAX_HUD_LIQUID_MISSING: using " +
            "vertical texGmaxIconFill fallback.");
        if (!keySprite) Plugin.Log.LogWarning("MEGA_HUD_KEY_FRAME_MISSING: the ready key label is hidden.");
        Plugin.Log.LogInfo($"MEGA_HUD_SPRITES {(usingBundle ? "bundle" : "placeholder")}" +
            (readyFrames != null ? " readyFrames=12 fps=24" : " readyFrames=fixed"));
    }
    static Texture2D NewTexture(int w, int h) {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        return tex;
    }
    // placeholder stone: shaded round gem, brighter with a rim glow once ready
    static Sprite MakeStone(bool ready) {
        // The texture is 128 pixels square. Inside the loop, s is the gem radius (58) and R is
        // half the texture width (64).
        const int n = 128;
        Texture2D tex = NewTexture(n, n);
        Color[] pixels = new Color[n * n];
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) {
            float px = x + 0.5f - n * 0.5f, py = y + 0.5f - n * 0.5f;
            float r = Mathf.Sqrt(px * px + py * py);
            const float s = 58f, R = n * 0.5f;
            // Anti-aliased edge: r=57.5 gives alpha 1, r=58 gives 0.5, and r=58.5 gives 0.
            float coverage = Mathf.Clamp01(s - r + 0.5f);
            Color c = new Color(0f, 0f, 0f, 0f);
            if (r < R) {
                // Treats the disk as a hemisphere to get a surface normal, then lights it from a
                // fixed direction. Shade ranges from 0.35 to 1.
                float h = Mathf.Sqrt(Mathf.Max(0f, 1f - (r / s) * (r / s)));
                float shade = Mathf.Clamp01(0.35f + 0.65f * Vector3.Dot(
                    new Vector3(px / s, py / s, h).normalized,
                    new Vector3(-0.4f, 0.5f, 0.77f).normalized));
                // The hue follows the angle around the center and covers 0.35 of the color wheel
                // starting at 0.5. Ready shifts it by 0.1 and uses lower saturation with full
                // brightness.
                Color poke = Color.HSVToRGB(Mathf.Repeat((Mathf.Atan2(py, px) / (2f * Mathf.PI) + 0.5f) * 0.35f + 0.5f + (ready ? 0.1f : 0f), 1f), ready ? 0.55f : 0.7f, ready ? 1f : 0.85f);
                c = Color.Lerp(poke * 0.45f, Color.Lerp(poke, Color.white, 0.5f), shade);
                float ky = py / s;
                foreach (float side in new[] { 1f, -1f }) {
                    // Draws two mirrored, sine-shaped vertical white strokes, each about 5 pixels
                    // wide, kept inside radius 51.04.
                    float centerX = side * 0.3f * s * Mathf.Sin(ky * 6.5f);
                    if (r < 51.04f && Mathf.Abs(px - centerX) < 2.6f) c = Color.Lerp(c, Color.white, 0.9f);
                }
                c.a = coverage;
                // When ready, pixels from radius 57.5 to 64 are replaced by the glow. Its alpha is
                // 0.8 at radius 58 and falls linearly to 0 at 64, so the gem's own soft edge is
                // overwritten.
                if (ready && r >= 57.5f && r < R)
                    // rim glow outside the gem
                    c = new Color(1f, 0.9f, 0.45f, Mathf.Clamp01(1f - (r - s) / (R - s)) * 0.8f);
            }
            pixels[y * n + x] = c;
        }
        tex.SetPixels(pixels);
        tex.Apply(false, true);
        return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
    }
    // placeholder ring: dark backing ring, or a cyan-to-violet filled ring
    static Sprite MakeArc(bool filled) {
        const int n = 128;
        Texture2D tex = NewTexture(n, n);
        Color[] pixels = new Color[n * n];
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) {
            float px = x + 0.5f - n * 0.5f;
            // py is not centered, so the ring's center sits on the bottom edge of the texture and
            // only the upper half of the ring is drawn.
            float py = y + 0.5f;
            float r = Mathf.Sqrt(px * px + py * py);
            // Alpha for a band from radius 51 to 60.5 with half-pixel soft edges. For example,
            // r=55 gives 1 and r=51 gives 0.5.
            float ringAlpha = Mathf.Clamp01(r - 51f + 0.5f) * Mathf.Clamp01(60.5f - r);
            Color c = filled
                ? Color.Lerp(new Color(0.25f, 0.9f, 1f), new Color(0.95f, 0.45f, 1f), Mathf.Atan2(py, -px) / Mathf.PI)
                : new Color(0.06f, 0.07f, 0.12f, 0.8f);
            c.a = filled ? ringAlpha : ringAlpha * 0.8f;
            pixels[y * n + x] = c;
        }
        tex.SetPixels(pixels);
        tex.Apply(false, true);
        return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
    }
    // centered HUD image with the given size and pivot
    Image NewImage(Transform parent, string name, Sprite sprite, Vector2 size, Vector2 pivot) {
        // The image is anchored at its parent's center. raycastTarget is off so the image takes no
        // pointer events.
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchoredPosition = Vector2.zero;
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.pivot = pivot;
        rect.sizeDelta = size;
        var img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.raycastTarget = false;
        img.preserveAspect = true;
        return img;
    }
    Ui Build(HUD hud) {
        if (!loaded) Load();
        var root = new GameObject("BlastoiseMegaHud", typeof(RectTransform));
        root.transform.SetParent(hud.mainContainer.transform, false);
        var rootRect = (RectTransform)root.transform;
        rootRect.anchoredPosition = Position;
        // Anchoring at (1,0) makes Position measure from the bottom-right corner of the main
        // container.
        rootRect.anchorMax = rootRect.anchorMin = new Vector2(1f, 0f);
        rootRect.pivot = new Vector2(0.5f, 0.5f);
        rootRect.sizeDelta = new Vector2(ImageSize, ImageSize);
        var ui = new Ui { root = root };
        Vector2 size = new Vector2(ImageSize, ImageSize);
        ui.frame = NewImage(root.transform, "ArcFrame", frameSprite, size, new Vector2(0.5f, 0.5f));
        ui.fill = NewImage(root.transform, "ArcFill", fillSprite, size, new Vector2(0.5f, 0.5f));
        RectTransform fillRect = ui.fill.rectTransform, frameRect = ui.frame.rectTransform;
        // Raising the ring images by 64, half their height, puts the texture's bottom edge at the
        // root center. MakeArc centers its arc on that edge, so the arc's center lands where the
        // stone sits.
        Vector2 center = new Vector2(0f, 64f);
        fillRect.anchoredPosition = center;
        frameRect.anchoredPosition = center;
        ui.fill.type = Image.Type.Filled;
        // Radial180 from the bottom, clockwise, sweeps the half ring as fillAmount goes from 0 to
        // 1.
        ui.fill.fillMethod = Image.FillMethod.Radial180;
        ui.fill.fillOrigin = (int)Image.Origin180.Bottom;
        ui.fill.fillClockwise = true;
        ui.fill.fillAmount = 0f;
        ui.stone = NewImage(root.transform, "Stone", stoneSprite, size, new Vector2(0.5f, 0.5f));
        ui.gmaxEmpty = NewImage(root.transform, "GmaxEmpty", gmaxEmptySprite, size, new Vector2(0.5f, 0.5f));
        var gmaxLiquid = new GameObject("GmaxLiquid", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        gmaxLiquid.transform.SetParent(ui.gmaxEmpty.transform, false);
        ui.gmaxLiquid = gmaxLiquid.GetComponent<RawImage>();
        ui.gmaxLiquid.texture = gmaxLiquidTexture;
        ui.gmaxLiquid.raycastTarget = false;
        ui.gmaxLiquid.rectTransform.anchorMin = Vector2.zero;
        ui.gmaxLiquid.rectTransform.anchorMax = Vector2.one;
        ui.gmaxLiquid.rectTransform.offsetMin = ui.gmaxLiquid.rectTransform.offsetMax = Vector2.zero;
        ui.gmaxFallback = NewImage(ui.gmaxEmpty.transform, "GmaxFillFallback",
            gmaxFillSprite, size, new Vector2(0.5f, 0.5f));
        ui.gmaxFallback.type = Image.Type.Filled;
        ui.gmaxFallback.fillMethod = Image.FillMethod.Vertical;
        ui.gmaxFallback.fillOrigin = (int)Image.OriginVertical.Bottom;
        // SetActive receives the texture through Unity's implicit bool. The liquid shows when the
        // texture loaded, and the vertical fallback shows otherwise; Update re-decides both on
        // every frame in gauge mode.
        ui.gmaxLiquid.gameObject.SetActive(gmaxLiquidTexture);
        ui.gmaxFallback.gameObject.SetActive(!gmaxLiquidTexture);
        // keycap under the ring, with the binding label stretched over it
        ui.key = NewImage(root.transform, "MegaKey", keySprite, new Vector2(48f, 32f), new Vector2(0.5f, 0.5f));
        ui.key.type = Image.Type.Sliced;          // frame border is 11px a side
        // Aspect preservation is off so the sliced keycap can widen to fit longer labels.
        ui.key.preserveAspect = false;
        ui.key.rectTransform.anchoredPosition = new Vector2(0f, -66f);
        var keyText = new GameObject("KeyLabel", typeof(RectTransform), typeof(CanvasRenderer), typeof(HGTextMeshProUGUI));
        keyText.transform.SetParent(ui.key.transform, false);
        var labelRect = (RectTransform)keyText.transform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
        ui.keyText = keyText.GetComponent<HGTextMeshProUGUI>();
        ui.keyText.fontSize = 16f;
        ui.keyText.enableAutoSizing = false;
        ui.keyText.alignment = TMPro.TextAlignmentOptions.Center;
        ui.keyText.color = Color.white;
        ui.keyText.raycastTarget = false;
        ui.keyText.enableWordWrapping = false;
        // The keycap starts hidden and is only shown by Update at full charge.
        ui.key.gameObject.SetActive(false);
        Plugin.Log.LogInfo("MEGA_HUD_CREATED");
        return ui;
    }
    /// <summary>
    /// UI objects for one HUD. shown is the eased fraction on display, target is the body last
    /// shown (used to snap on a change), and gmax records the last mode.
    /// </summary>
    sealed class Ui {
        public GameObject root;
        public Image stone, frame, fill, key, gmaxEmpty, gmaxFallback;
        public RawImage gmaxLiquid;
        public HGTextMeshProUGUI keyText;
        public float shown;
        public GameObject target;
        public bool gmax;
    }
    /// <summary>
    /// One display per HUD. gone collects dead keys, because the dictionary cannot be changed while
    /// it is being enumerated.
    /// </summary>
    readonly Dictionary<HUD, Ui> uis = new Dictionary<HUD, Ui>();
    readonly List<HUD> gone = new List<HUD>();

    void OnDestroy() {
        // Destroying each root also destroys the images and label under it.
        foreach (Ui ui in uis.Values) if (ui.root) Destroy(ui.root);
        uis.Clear();
    }

    readonly GmaxPassiveHud passiveHud = new GmaxPassiveHud();

    /// <summary>
    /// The passive helper runs after every Update and is restored when this component is disabled.
    /// </summary>
    void LateUpdate() { passiveHud.Update(); }
    void OnDisable() { passiveHud.RestoreAll(); }

    // "Alpha1" -> "1", "Mouse0" -> "M0", modifiers by their short names
    static string KeyName(KeyCode key) {
        string name = key.ToString();
        if (name.StartsWith("Alpha", StringComparison.Ordinal)) return name.Substring(5);
        if (name.StartsWith("Mouse", StringComparison.Ordinal)) return "M" + name.Substring(5);
        switch (key) {
            case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
            case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
            case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
            default: return name;
        }
    }

    // modifiers then main key, joined with "+", e.g. "Ctrl+1"
    static string KeyLabel(KeyboardShortcut shortcut) =>
        string.Join("+", shortcut.Modifiers.Select(KeyName).Concat(new[] { KeyName(shortcut.MainKey) }));

    void Update() {
        gone.Clear();
        // A destroyed HUD fails Unity's null check but stays as a dictionary key until it is
        // removed here; an entry whose root was destroyed elsewhere is dropped too.
        foreach (var kv in uis) if (!kv.Key || !kv.Value.root) gone.Add(kv.Key);
        foreach (HUD hud in gone) {
            if (uis.TryGetValue(hud, out Ui ui) && ui.root) Destroy(ui.root);
            uis.Remove(hud);
        }
        foreach (HUD hud in HUD.readOnlyInstanceList) {
            if (!hud || !hud.mainContainer) continue;
            GameObject body = hud.targetBodyObject;
            BlastoiseForm form = body ? body.GetComponent<BlastoiseForm>() : null;
            uis.TryGetValue(hud, out Ui ui);
            // Hidden when the target has no form, is already Mega, or its Gigantamax phase has
            // left Base. The display is built only once these checks pass.
            if (!form || form.IsMega || GigantamaxNetwork.Phase(body.GetComponent<CharacterBody>())
                != GigantamaxPhase.Base) {
                // Pruning above guarantees ui.root still exists for every remaining entry.
                if (ui != null) ui.root.SetActive(false);
                continue;
            }
            // Building waits until the first frame in which the display should be visible.
            if (ui == null) uis[hud] = ui = Build(hud);
            BlastoiseMegaCharge charge = BlastoiseMegaCharge.For(body.GetComponent<CharacterBody>(), false);
            bool ready = charge && charge.Mega;
            // ease toward the target instead of snapping
            float target = charge ? charge.Progress
                : GigantamaxNetwork.Progress(body.GetComponent<CharacterBody>());
            // Snapping when the watched body changes or the display was hidden stops it from
            // easing in from a stale value.
            if (ui.target != body || !ui.root.activeSelf) ui.shown = target;
            ui.target = body;
            // Moves at 1.5 per second of unscaled time, so going from empty to full takes about
            // 0.67 s regardless of time scale.
            ui.shown = Mathf.MoveTowards(ui.shown, target, Time.unscaledDeltaTime * 1.5f);
            // Snaps the last tiny gap so later equality checks hold.
            if (Mathf.Abs(ui.shown - target) < 0.0005f) ui.shown = target;
            // The full-charge look applies only while Mega is not active; with Mega live the stone
            // greys instead.
            bool ringReady = !ready && target >= 1f;
            bool gmax = GigantamaxBody.Selected(body.GetComponent<CharacterBody>());
            // Switching between ring and gauge snaps shown to the target instead of easing.
            if (ui.gmax != gmax) { ui.shown = target; ui.gmax = gmax; }
            ui.frame.gameObject.SetActive(!gmax);
            ui.fill.gameObject.SetActive(!gmax);
            ui.stone.gameObject.SetActive(!gmax);
            ui.gmaxEmpty.gameObject.SetActive(gmax);
            if (gmax) {
                bool gmaxReady = ringReady && gmaxReadyFrames != null;
                ui.gmaxLiquid.gameObject.SetActive(!gmaxReady && gmaxLiquidTexture);
                ui.gmaxFallback.gameObject.SetActive(!gmaxReady && !gmaxLiquidTexture);
                if (gmaxReady) {
                    // 24 frames at 24 fps gives one loop per second. For example, at t=2.5 s,
                    // floor(60)%24 = 12.
                    int gmaxFrame = Mathf.FloorToInt(Time.unscaledTime * 24f) % gmaxReadyFrames.Length;
                    ui.gmaxEmpty.sprite = gmaxReadyFrames[gmaxFrame];
                    // The scale breathes with the animation: frame 0 gives 1, frame 12 gives 1.05,
                    // and frame 23 gives about 1.007.
                    ui.gmaxEmpty.rectTransform.localScale = Vector3.one *
                        (1f + 0.05f * Mathf.Sin(gmaxFrame * Mathf.PI / 24f));
                } else { ui.gmaxEmpty.sprite = gmaxEmptySprite;
                    ui.gmaxEmpty.rectTransform.localScale = Vector3.one; }
                // Maps shown to a row from 0 to 24 (e.g. 0.5 gives 12), while boil steps through
                // the 8 columns at 12 fps.
                int row = Mathf.RoundToInt(Mathf.Clamp01(ui.shown) * 24f);
                int boil = Mathf.FloorToInt(Time.unscaledTime * 12f) % 8;
                // Selects one 128-pixel cell. For boil 3 and row 12 the rect is (0.375, 0.48,
                // 0.125, 0.04).
                ui.gmaxLiquid.uvRect = new Rect(boil / 8f, row / 25f, 0.125f, 0.04f);
                // Maps charge 0..1 onto fill 0.18..0.821. For example, 0.5 gives 0.5005.
                ui.gmaxFallback.fillAmount = 0.18f + Mathf.Clamp01(ui.shown) * 0.641f;
            }
            // 12 frames at 24 fps loop twice per second, shared by the stone and ring animations.
            int readyFrame = Mathf.FloorToInt(Time.unscaledTime * 24f) % 12;
            // The ring shows as full while ready, regardless of the eased value.
            ui.fill.fillAmount = ringReady ? 1f : ui.shown;
            ui.fill.sprite = ringReady && barReadyFrames != null ? barReadyFrames[readyFrame] : fillSprite;
            ui.stone.sprite = ringReady ? (readyFrames != null ? readyFrames[readyFrame] : readySprite) : stoneSprite;
            // keycap visible only when ready, labelled with the current binding
            ui.key.gameObject.SetActive(ringReady && keySprite);
            if (ringReady && keySprite) {
                string label = KeyLabel(BlastoiseEmoteInput.MegaShortcut);
                // The keycap is resized only when the label changes. Its width is the text's
                // preferred width plus 22 for the two 11-pixel borders, never below 48; a 40-pixel
                // label gives 62.
                if (ui.keyText.text != label) {
                    ui.keyText.text = label;
                    float w = ui.keyText.preferredWidth + 22f;   // borders ~11px/side
                    ui.key.rectTransform.sizeDelta = new Vector2(Mathf.Max(48f, w), 32f);
                }
            }
            // The pulse is 7% at 6 radians per second, a period of about 1.05 s. It applies only
            // at full charge.
            float pulse = ringReady ? 1f + 0.07f * Mathf.Sin(Time.unscaledTime * 6f) : 1f;
            ui.stone.rectTransform.localScale = new Vector3(pulse, pulse, 1f);
            // greyed while Mega is live
            ui.stone.color = ready ? new Color(1f, 1f, 1f, 0.6f) : Color.white;
            // The root is activated last, after every element has been set for this frame.
            ui.root.SetActive(true);
        }
    }
}
}
