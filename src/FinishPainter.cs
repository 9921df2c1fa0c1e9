/*
 * Provides an in-game window, opened from the application launcher in the editors and in flight,
 * that repaints vessel parts with finishes, colours and metal presets. Buttons in DrawWindow arm a
 * brush: a subtype name with its module id, a custom recipe held in the cu* fields, or a reset
 * code. In whole-vessel mode (mode 0) the brush is applied at once to every part from GetParts; in
 * spot mode Update waits for the P key and applies it to the hovered part's symmetry group. Finish
 * and colour subtypes are switched on B9PartSwitch modules found and driven by reflection, while
 * custom values go to ModuleRfsCustom. The colour builder keeps one HSV state (pH, pS, pV,
 * pBright) that the wheel, hex box, RGB rows and eyedropper all read and write, and user presets
 * persist in a cfg file loaded on the first Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using KSP.UI.Screens;

namespace RfsFinishPainter
{
    /// <summary>
    /// Runs as a MonoBehaviour. Start registers the launcher button, OnGUI draws the window while
    /// show is true, and Update handles the P hotkey and eyedropper clicks.
    /// </summary>
    public class FinishPainter : MonoBehaviour
    {
        /*
         * Reforged Painter.
         *
         * B9 "Switchable: Part Switch" modules (FinishModuleId / ColorModuleId) do finishes
         * and SimpleRepaint colours. ModuleRfsCustom paints custom finishes and colours
         * on top, and is used for the finish values on parts without a finish switch.
         */

        private const string FinishModuleId = "rfsFinish";
        /// <summary>
        /// Pseudo-finish names resolved per part by ResolveFinishForPart. AutoRocket becomes
        /// "Default" on parts not tagged aero, and AutoPlane becomes "Default" on aero parts. On
        /// every other part the name is passed on unchanged as a subtype or FinishVals key.
        /// </summary>
        private const string AutoPlane = "DefaultPlane";
        private const string AutoRocket = "DefaultRocket";
        /// <summary>
        /// moduleID of the colour switch. SwitchPart and ModuleIdIs compare it with the module's
        /// moduleID text by exact string equality.
        /// </summary>
        private const string ColorModuleId = "SimpleRepaint";
        /// <summary>
        /// Detail value used by the builders, the metal presets and the live preview. It has no
        /// slider, so presets saved here always store this value.
        /// </summary>
        private const float bDetail = 1f;

        // main finish buttons
        private static readonly string[] MainNames = { "Stock", "Matte", "SemiGloss", "Satin", "BrushedMetal", "MetallicPaint", "Chrome", "LightChrome" };
        /// <summary>
        /// Paired by index with MainNames, because DrawWindow passes MainNames[i] and MainLabels[i]
        /// together, so both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] MainLabels = { "Stock (no shine)", "Matte", "Semi-Gloss", "Satin", "Brushed Metal", "Metallic Paint", "Chrome (Mirror)", "Light Chrome" };

        // material scalars per finish: metalness, smoothness, detail.
        // Used on parts that have no finish switch.
        private static readonly Dictionary<string, float[]> FinishVals = new Dictionary<string, float[]> {
            { "Stock", new float[]{ 0f, 0.3f, 1f } },
            { "Matte", new float[]{ 0.1f, 0f, 0.72f } },
            { "SemiGloss", new float[]{ 0.15f, 0.55f, 0.85f } },
            { "Satin", new float[]{ 0.4f, 0.72f, 0.88f } },
            { "BrushedMetal", new float[]{ 0.85f, 0.65f, 1.25f } },
            { "MetallicPaint", new float[]{ 0.55f, 0.9f, 0.95f } },
            { "Chrome", new float[]{ 0.9f, 1f, 1f } },
            { "LightChrome", new float[]{ 0.45f, 1f, 1f } },
            { AutoRocket, new float[]{ 0.88f, 0.86f, 1f } },
            { AutoPlane,  new float[]{ 0.10f, 0.82f, 1f } }
        };

        // preset metal colours, paint-and-polish.
        private static readonly string[] MetalNames = { "Gold", "Silver", "Steel", "Bronze", "Brass", "Platinum" };
        /// <summary>
        /// Channels on a 0-255 scale, indexed in step with MetalNames. MetalCell and ApplyMetal
        /// divide each by 255, so Gold's 212 becomes about 0.831.
        /// </summary>
        private static readonly float[][] MetalRGB = {
            new float[]{212,175,55}, new float[]{183,183,183}, new float[]{128,128,128},
            new float[]{191,149,99}, new float[]{250,230,150}, new float[]{213,208,200}
        };
        // smoothness used for the metal presets.
        private const float MetalSmoothV = 0.6901961f;

        // colour texture (-> colour + colourPlus) and finish texture
        private string brushName;
        /// <summary>
        /// Module id used with brushName by ApplyTo. FinishModuleId routes the name through
        /// ForceFinish, and any other id clears the custom colour and switches that module
        /// directly.
        /// </summary>
        private string brushModule;
        /// <summary>
        /// When true, P calls ApplyCustomTo with the cu* recipe instead of switching the named
        /// subtype. Every brush-arming path sets or clears it together with brushReset.
        /// </summary>
        private bool brushCustom;
        /// <summary>
        /// Update checks this first, so a nonzero value wins over brushCustom and brushName.
        /// </summary>
        private int brushReset;  // 0 none, 1 reset colour, 2 reset everything

        // pending custom recipe applied while spot-painting
        private bool cuColored;
        /// <summary>
        /// Metalness and smoothness of the pending custom finish. ApplyCustomTo reads them only
        /// when cuSetFinish is true.
        /// </summary>
        private float cuMetal, cuSmooth;

        // builder for premade finishes and colours.
        private bool buildingFinish, buildingColor;
        /// <summary>
        /// Current finish-builder values. They drive the live preview, and Apply and Save copy
        /// them.
        /// </summary>
        private float bMetal, bSmooth;
        /// <summary>
        /// Kept between frames so P still paints when the cursor is over no part at the moment the
        /// key lands.
        /// </summary>
        private Part lastHovered;   // part to paint with P

        // textfield buffers (a half-typed number would otherwise snap away)
        private string bufMetal, bufShine;
        /// <summary>
        /// Text buffers for the R, G, B and Brightness rows. Setting one to null makes SliderNum
        /// re-seed it from the live value on the next draw.
        /// </summary>
        private string bufR, bufG, bufB, bufBright;
        /// <summary>
        /// Holds the text typed in the hex box. When it is null, the box shows the hex computed
        /// from the HSV state.
        /// </summary>
        private string hexBuf;

        // colour-wheel textures, built in code.
        private Texture2D svTex, hueTex, markTex;
        /// <summary>
        /// Set by the pick button. The next left click that Update sees clears it, records the part
        /// to keep, and starts SamplePixel.
        /// </summary>
        private bool eyedrop;
        /// <summary>
        /// Part skipped by custom colours. An eyedrop click sets it; choosing a switch brush, a
        /// metal, a picker colour or the colour-builder Reset clears it, so the exclusion lasts
        /// only while that colour is in use.
        /// </summary>
        private Part eyedropExclude;

        // user presets, saved to a cfg file.
        private class Preset { public string name; public bool isColor; public float metal, smooth, detail, r, g, b; }
        /// <summary>
        /// Static, so presets survive scene changes and are shared by every instance of this
        /// behaviour.
        /// </summary>
        private static readonly List<Preset> userFinish = new List<Preset>();
        private static readonly List<Preset> userColor = new List<Preset>();
        /// <summary>
        /// Limits LoadPresets to the first Start in the process, so later scenes do not reread the
        /// file over in-memory edits.
        /// </summary>
        private static bool presetsLoaded;

        /// <summary>
        /// Non-null once AddButton has run, which stops a second launcher entry from being added.
        /// </summary>
        private ApplicationLauncherButton button;
        /// <summary>
        /// Toggled by the launcher button. OnGUI and Update both return early while it is false, so
        /// the hotkey and eyedropper only work with the window open.
        /// </summary>
        private bool show;
        /// <summary>
        /// Read by every apply path: 0 paints GetParts at once and enables live preview, while 1
        /// only arms the brush for P.
        /// </summary>
        private int mode = 1;            // 0 = whole vessel, 1 = spot brush. Spot is safer by default.
        /// <summary>
        /// Selecting tab 1 reruns RefreshColors, so the swatch list follows the current vessel and
        /// the loaded configs.
        /// </summary>
        private int tab;             // 0 Finishes, 1 Colours, 2 Metals
        private Vector2 scroll;
        /// <summary>
        /// Reassigned from GUILayout.Window's return every frame, so a dragged or resized window
        /// keeps its new rect.
        /// </summary>
        private Rect win = new Rect(300, 100, 260, 10);   // grows to hold the picker

        /// <summary>
        /// Built lazily by EnsureStyles, because they copy GUI.skin styles and GUI members may only
        /// be used inside OnGUI.
        /// </summary>
        private GUIStyle headerStyle, hintStyle, builderLabel, toggleBold;

        /// <summary>
        /// Subscribes to launcher readiness and also adds the button at once if the launcher is
        /// already ready, in case the event fired before this object started. The guard in
        /// AddButton absorbs a second call.
        /// </summary>
        void Start()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            if (ApplicationLauncher.Ready) AddButton();
            // Loading happens once per process. Later Starts reuse the static lists.
            if (!presetsLoaded) { LoadPresets(); presetsLoaded = true; }
        }

        /// <summary>
        /// Unsubscribes and removes the launcher entry, so a destroyed instance leaves no callback
        /// or button that points at it.
        /// </summary>
        void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            if (button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(button);
        }

        void AddButton()
        {
            // Returns if the button exists or the launcher isn't up yet. The ready event calls
            // again later in that case.
            if (button != null || ApplicationLauncher.Instance == null) return;
            Texture2D tex = GameDatabase.Instance != null
                ? GameDatabase.Instance.GetTexture("ReforgedMaterials/Switcher/icon", false) : null;
            Texture icon = tex != null ? tex : Texture2D.whiteTexture;
            // Opening the window refreshes the colour list when the Colour tab is active, because
            // DrawWindow only refreshes on a tab change.
            button = ApplicationLauncher.Instance.AddModApplication(
                delegate { show = true; if (tab == 1) RefreshColors(); },
                delegate { show = false; },
                null, null, null, null,
                ApplicationLauncher.AppScenes.SPH | ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.FLIGHT,
                icon);
        }

        /// <summary>
        /// Per-frame input handling. It tracks the hovered part, turns an armed eyedrop click into
        /// a sample, and on P applies the current brush to the spot group.
        /// </summary>
        void Update()
        {
            if (!show) return;
            Part hit = GetHoveredPart();
            if (hit != null) lastHovered = hit;

            // Handled before the P check and followed by a return, so one frame never both samples
            // and paints.
            if (eyedrop && Input.GetMouseButtonDown(0))
            {
                eyedrop = false;
                // the part under the click keeps its look when the picked colour is applied
                eyedropExclude = Mouse.HoveredPart ?? lastHovered;
                // Run as a coroutine because the framebuffer can only be read after this frame
                // renders.
                StartCoroutine(SamplePixel(Input.mousePosition));
                return;
            }
            if (!Input.GetKeyDown(KeyCode.P)) return;
            // Nothing is armed yet (no subtype, recipe or reset), so P does nothing.
            if (brushName == null && !brushCustom && brushReset == 0) return;
            // Prefers this frame's hit. lastHovered lets P paint after the cursor has moved off
            // the part.
            Part p = hit != null ? hit : lastHovered;
            if (p == null) return;

            List<Part> spot = GatherSpot(p);
            // Priority matches the brush fields: reset-all, then reset-colour, then the custom
            // recipe, then the named subtype. The custom path passes eyedropExclude so an
            // eyedropped part keeps its look.
            if (brushReset == 2) ResetAll(spot);
            else if (brushReset == 1) ResetColour(spot);
            else if (brushCustom) ApplyCustomTo(spot, true, eyedropExclude);
            else ApplyTo(spot, brushName, brushModule, true);
        }

        /* In the editor SelectedPart is the ONLY reliable part - Mouse.HoveredPart
           can be null at the moment the key lands. Flight has no SelectedPart, so
           it uses the mouse-over part. */
        private static Part GetHoveredPart()
        {
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.SelectedPart != null)
                return EditorLogic.SelectedPart;
            return Mouse.HoveredPart;
        }

        // the part and its symmetry counterparts (with their children if enabled).
        private List<Part> GatherSpot(Part p)
        {
            // Example: a part with three symmetry counterparts yields four entries. With
            // includeChildren each also brings its subtree, and AddSpot drops any part reached
            // twice.
            List<Part> list = new List<Part>();
            AddSpot(p, list);
            if (p.symmetryCounterparts != null)
                for (int i = 0; i < p.symmetryCounterparts.Count; i++)
                    AddSpot(p.symmetryCounterparts[i], list);
            return list;
        }

        private bool includeChildren;   // the "Include attached parts" checkbox

        private void AddSpot(Part p, List<Part> list)
        {
            // The Contains check stops a part from being painted twice when symmetry groups and
            // subtrees overlap.
            if (p == null || list.Contains(p)) return;
            list.Add(p);
            // Recurses depth-first through children only, never parents, so a spot never spreads
            // up the tree.
            if (includeChildren && p.children != null)
                for (int i = 0; i < p.children.Count; i++) AddSpot(p.children[i], list);
        }

        private void EnsureStyles()
        {
            // headerStyle doubles as the built flag. All four styles are created together, so this
            // one check covers them.
            if (headerStyle != null) return;
            headerStyle = new GUIStyle(GUI.skin.label);
            headerStyle.fontStyle = FontStyle.Bold;
            headerStyle.fontSize = 16;
            headerStyle.alignment = TextAnchor.MiddleCenter;
            headerStyle.normal.textColor = new Color(0.98f, 0.8f, 0.25f);

            hintStyle = new GUIStyle(GUI.skin.label);
            hintStyle.fontSize = 16;
            hintStyle.wordWrap = true;
            hintStyle.richText = true;
            hintStyle.normal.textColor = new Color(0.88f, 0.88f, 0.88f);

            builderLabel = new GUIStyle(GUI.skin.label);
            builderLabel.fontSize = 15;
            builderLabel.alignment = TextAnchor.MiddleLeft;

            toggleBold = new GUIStyle(GUI.skin.toggle);
            toggleBold.richText = true;
        }

        private void Header(string text)
        {
            GUILayout.Space(3);
            GUILayout.Label(text, headerStyle);
        }

        void OnGUI()
        {
            if (!show) return;
            GUI.skin = HighLogic.Skin;
            EnsureStyles();
            // The window id comes from the type's full-name hash, so it stays the same each frame
            // as GUILayout.Window needs. The returned rect is stored so drags persist.
            win = GUILayout.Window(GetType().FullName.GetHashCode(), win, DrawWindow, "Reforged Painter", GUILayout.Width(300));
        }

        /// <summary>
        /// Arms a named-subtype brush and clears the custom, reset and eyedrop state, so only this
        /// brush stays live. In whole-vessel mode it also paints every part immediately.
        /// </summary>
        private void SetBrushAndApply(string name, string label, string moduleId)
        {
            brushName = name;
            brushModule = moduleId;
            brushLabel = label;
            brushCustom = false;
            brushReset = 0;
            eyedropExclude = null;
            if (mode == 0) ApplyTo(GetParts(), name, moduleId, false);
        }

        private void PaintButton(string name, string label, string moduleId)
        {
            if (GUILayout.Button(label, GUILayout.Height(26))) SetBrushAndApply(name, label, moduleId);
        }

        // a colour swatch drawn next to a button
        private static void Swatch(Color c)
        {
            // Reserves a 30x30 layout cell and tints the white texture with c. GUI.color is
            // restored afterwards so later controls are not tinted.
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                GUILayout.Width(30), GUILayout.Height(30));
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Accepts "r,g,b" on a 0-255 scale or hex "RRGGBB" with an optional '#'. Example:
        /// "255,128,0" and "#FF8000" both give about (1, 0.502, 0). Empty input returns gray, and
        /// so does any parse failure or short string, through the catch.
        /// </summary>
        private static Color ParseCol(string s)
        {
            try {
                if (string.IsNullOrEmpty(s)) return Color.gray;
                s = s.Trim();
                if (s.Contains(","))
                {
                    // Only the first three comma fields are read. Extra ones are ignored, and
                    // fewer than three throw into the catch.
                    string[] p = s.Split(',');
                    return new Color(float.Parse(p[0]) / 255f, float.Parse(p[1]) / 255f, float.Parse(p[2]) / 255f);
                }
                s = s.TrimStart('#');
                int r = Convert.ToInt32(s.Substring(0, 2), 16);
                int g = Convert.ToInt32(s.Substring(2, 2), 16);
                int b = Convert.ToInt32(s.Substring(4, 2), 16);
                return new Color(r / 255f, g / 255f, b / 255f);
            } catch { return Color.gray; }
        }

        // Two buttons per row. Returns clicked index.
        private static int ButtonGrid(string[] labels)
        {
            // Lays labels out two per row; with five labels the rows are (0,1), (2,3), (4).
            // Returns -1 when nothing was clicked, or the last clicked index.
            int hit = -1;
            for (int i = 0; i < labels.Length; i += 2)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(labels[i], GUILayout.Height(24), GUILayout.Width(132))) hit = i;
                if (i + 1 < labels.Length && GUILayout.Button(labels[i + 1], GUILayout.Height(24), GUILayout.Width(132))) hit = i + 1;
                GUILayout.EndHorizontal();
            }
            return hit;
        }

        // a metal swatch with its button.
        private bool MetalCell(int i)
        {
            Swatch(new Color(MetalRGB[i][0] / 255f, MetalRGB[i][1] / 255f, MetalRGB[i][2] / 255f));
            return GUILayout.Button(MetalNames[i], GUILayout.Height(30));
        }

        /// <summary>
        /// A metal is a full recipe: metalness 1, smoothness MetalSmoothV, detail bDetail, and the
        /// preset colour. ApplyCustomTo therefore resets both B9 switches and calls SetBoth.
        /// </summary>
        private void ApplyMetal(int i)
        {
            brushCustom = true; brushReset = 0; eyedropExclude = null; brushLabel = MetalNames[i];
            cuSetFinish = true; cuMetal = 1f; cuSmooth = MetalSmoothV; cuDetail = bDetail;
            cuColored = true;
            cuColor = new Color(MetalRGB[i][0] / 255f, MetalRGB[i][1] / 255f, MetalRGB[i][2] / 255f);
            if (mode == 0) ApplyCustomTo(GetParts(), false, null);
        }

        private bool ColourCell(int i)
        {
            // The index check falls back to gray if colorCols is ever shorter than colorNames.
            Swatch(i < colorCols.Count ? colorCols[i] : Color.gray);
            return GUILayout.Button(Pretty(colorNames[i]), GUILayout.Height(30));
        }

        /// <summary>
        /// Draws the tab and mode toolbars, then the active tab's controls, then the mode hint and
        /// the current brush label. GUI.DragWindow comes last so the controls above receive their
        /// clicks first.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUI.skin = HighLogic.Skin;
            GUILayout.BeginVertical();

            int t = GUILayout.Toolbar(tab, new string[] { "Finish", "Colour", "Metals" });
            // Entering the Colour tab rebuilds the list each time the tab is selected.
            if (t != tab) { tab = t; if (tab == 1) RefreshColors(); }

            // every apply button obeys this: whole vessel, or one spot by hover
            mode = GUILayout.Toolbar(mode, new string[] { "Whole vessel", "Spot brush" });
            GUILayout.Space(4);

            if (tab == 0)
            {
                Header("Finishes");
                for (int i = 0; i < MainNames.Length; i++)
                    PaintButton(MainNames[i], MainLabels[i], FinishModuleId);
                GUILayout.Space(8);
                PaintButton(AutoRocket, "Default Rocket", FinishModuleId);
                PaintButton(AutoPlane, "Default Plane", FinishModuleId);
                GUILayout.Space(4);
                // The reset-to-default control differs by mode. Whole-vessel runs ApplyAuto, which
                // forces "Default" on every part, while spot mode arms "Default" as a brush for P.
                if (mode == 0)
                { if (GUILayout.Button("Auto / reset finish to default", GUILayout.Height(26))) ApplyAuto(); }
                else
                { PaintButton("Default", "Reforged (Default)", FinishModuleId); }
                Header("My finishes");
                DrawUserPresets(userFinish, false);
                if (GUILayout.Button(buildingFinish ? "Close builder" : "Create finish preset +", GUILayout.Height(26)))
                    buildingFinish = !buildingFinish;
                if (buildingFinish) DrawFinishBuilder();
            }
            else if (tab == 1)
            {
                // The SimpleRepaint colours, shown as swatches in a 2-wide grid.
                // The first entry is the reset to the original colour.
                if (colorNames.Count == 0)
                {
                    GUILayout.Label("No SimpleRepaint colours found.\n(SimpleRepaint is optional. Your own\ncolour presets below work without it.)", hintStyle);
                    // Reruns the config scan and the fallback scan of the current vessel.
                    if (GUILayout.Button("Refresh")) RefreshColors();
                }
                else
                {
                    // Fixed height, so long colour tables scroll instead of stretching the window.
                    scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(220));
                    for (int i = 0; i < colorNames.Count; i += 2)
                    {
                        GUILayout.BeginHorizontal();
                        // Picking a swatch also loads its colour into the builder, so it can be
                        // tweaked from there.
                        if (ColourCell(i))
                        { LoadPickerColour(colorCols[i]); SetBrushAndApply(colorNames[i], Pretty(colorNames[i]), ColorModuleId); }
                        if (i + 1 < colorNames.Count && ColourCell(i + 1))
                        { LoadPickerColour(colorCols[i + 1]); SetBrushAndApply(colorNames[i + 1], Pretty(colorNames[i + 1]), ColorModuleId); }
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.EndScrollView();
                }
                GUILayout.Space(2);
                // Resets every part of the vessel regardless of mode.
                if (GUILayout.Button("Reset All to Original", GUILayout.Height(26))) ResetAll(GetParts());
                Header("My colours");
                DrawUserPresets(userColor, true);
                if (GUILayout.Button(buildingColor ? "Close builder" : "Create colour preset +", GUILayout.Height(26)))
                    buildingColor = !buildingColor;
                if (buildingColor) DrawColorBuilder();
            }
            else
            {
                // Metals: a metal finish and a preset colour, applied together,
                // on a 2-wide grid.
                Header("Metals");
                for (int i = 0; i < MetalNames.Length; i += 2)
                {
                    GUILayout.BeginHorizontal();
                    if (MetalCell(i)) ApplyMetal(i);
                    if (i + 1 < MetalNames.Length && MetalCell(i + 1)) ApplyMetal(i + 1);
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(4);
                // In spot mode this only arms a reset-all brush for P.
                if (GUILayout.Button("Reset to stock (no shine)", GUILayout.Height(26))) DoReset(true);
            }

            GUILayout.Space(6);
            if (mode == 0) GUILayout.Label("Click a button = paint the WHOLE vessel.", hintStyle);
            else
            {
                GUILayout.Label("Press P to paint.", hintStyle);
                includeChildren = GUILayout.Toggle(includeChildren, "<b>Include attached parts</b>", toggleBold);
                GUILayout.Label("<b>(the green hover-selected group)</b>", hintStyle);
            }
            // Shows the label of whichever brush was armed last.
            GUILayout.Label("Brush: <b>" + brushLabel + "</b>", hintStyle);

            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        // ---- Auto = each part's own default finish ----

        /* A part is aero or structural - decided by the RFS_Style value in its config,
           not its name. */
        private static bool IsAero(Part part)
        {
            // A part with no loaded config counts as structural.
            if (part.partInfo == null || part.partInfo.partConfig == null) return false;
            return part.partInfo.partConfig.GetValue("RFS_Style") == "aero";
        }

        /* DefaultRocket on a structural part and DefaultPlane on an aero part become
           "Default". Every other finish applies everywhere unchanged. */
        private static string ResolveFinishForPart(Part part, string name)
        {
            // Example: AutoRocket on a part whose RFS_Style isn't "aero" becomes "Default", while
            // on an aero part "DefaultRocket" passes through to the switch or the FinishVals
            // lookup. AutoPlane works the other way round.
            if (name == AutoRocket && !IsAero(part)) return "Default";
            if (name == AutoPlane && IsAero(part)) return "Default";
            return name;
        }

        /// <summary>
        /// Forces "Default" on every part. ForceFinish still resolves it per part, but since
        /// FinishVals has no "Default" key, parts without an rfsFinish switch are not counted.
        /// </summary>
        private void ApplyAuto()
        {
            List<Part> parts = GetParts();
            int n = 0;
            for (int i = 0; i < parts.Count; i++) if (ForceFinish(parts[i], "Default")) n++;
            ScreenMessages.PostScreenMessage("Auto: " + n + " parts -> their type's default look",
                4f, ScreenMessageStyle.UPPER_LEFT);
        }

        // Custom finish and/or colour, painted through ModuleRfsCustom on top of the part's base look.
        private void ApplyCustomTo(List<Part> parts, bool spot, Part exclude = null)
        {
            // Parts without ModuleRfsCustom are skipped and not counted. The excluded part is also
            // skipped.
            int n = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == exclude) continue;
                ModuleRfsCustom m = parts[i].Modules.GetModule<ModuleRfsCustom>();
                if (m == null) continue;
                // Before a custom colour, the B9 colour switch goes back to SR_Original, the same
                // subtype ResetColour uses, so no SimpleRepaint colour stays underneath.
                if (cuColored) SwitchPart(parts[i], "SR_Original", ColorModuleId);
                if (cuSetFinish) SwitchPart(parts[i], "Default", FinishModuleId);  // base texture, so the custom finish lands on top
                // Both flags lead to one SetBoth call, and either flag alone calls its own setter.
                // With neither flag set, the part is left alone but still counted.
                if (cuSetFinish && cuColored) m.SetBoth(cuMetal, cuSmooth, cuDetail, cuColor);
                else if (cuSetFinish) m.SetFinish(cuMetal, cuSmooth, cuDetail);
                else if (cuColored) m.SetColour(cuColor);
                n++;
            }
            ScreenMessages.PostScreenMessage((spot ? "Spot: '" : "Vessel: '") + brushLabel + "' -> " + n + " parts",
                3f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Clears every custom value through ClearAll when the part has ModuleRfsCustom. Other
        /// parts are left as they are.
        /// </summary>
        private static void ClearCustom(Part part)
        {
            ModuleRfsCustom m = part.Modules.GetModule<ModuleRfsCustom>();
            if (m != null) m.ClearAll();
        }

        /// <summary>
        /// Clears the custom colour and switches the colour module back to SR_Original. Every part
        /// is counted, whether or not it had either module.
        /// </summary>
        private void ResetColour(List<Part> parts)
        {
            int n = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                ModuleRfsCustom m = parts[i].Modules.GetModule<ModuleRfsCustom>();
                if (m != null) m.ClearColour();
                SwitchPart(parts[i], "SR_Original", ColorModuleId);
                n++;
            }
            ScreenMessages.PostScreenMessage("Reset colour on " + n + " parts", 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Resets colour and finish together. ForceFinish with "Stock" also clears any custom
        /// finish before switching, and every part is counted.
        /// </summary>
        private void ResetAll(List<Part> parts)
        {
            int n = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                ModuleRfsCustom m = parts[i].Modules.GetModule<ModuleRfsCustom>();
                if (m != null) m.ClearColour();
                ForceFinish(parts[i], "Stock");
                SwitchPart(parts[i], "SR_Original", ColorModuleId);
                n++;
            }
            ScreenMessages.PostScreenMessage("Reset " + n + " parts to stock", 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        // Reset right away on the whole vessel, or arm the spot brush with a reset.
        private void DoReset(bool all)
        {
            if (mode == 0)
            {
                if (all) ResetAll(GetParts()); else ResetColour(GetParts());
            }
            else
            {
                // 2 means reset all and 1 means colour only. brushName is nulled so the P handler
                // relies on brushReset alone.
                brushReset = all ? 2 : 1;
                brushCustom = false; brushName = null;
                brushLabel = all ? "Reset (all)" : "Reset colour";
            }
        }

        // every value gets a slider + an exact-value textbox. The buffer keeps
        // what was typed; a valid number in it wins over the slider.
        private float SliderNum(string label, float val, float min, float max, ref string buf)
        {
            // A null buffer is seeded from val with two decimals; e.g. 0.5 shows "0.50".
            if (buf == null) buf = val.ToString("0.00");
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, builderLabel, GUILayout.Width(78));
            float sv = GUILayout.HorizontalSlider(val, min, max, GUILayout.Width(120), GUILayout.Height(20));
            // A slider move overwrites the typed text, so the slider wins on the frame it moves.
            if (sv != val) buf = sv.ToString("0.00");
            buf = GUILayout.TextField(buf, GUILayout.Width(48));
            // A parsable buffer is clamped and returned; e.g. "1.7" on a 0-1 row gives 1. Text
            // that fails to parse, such as "-", returns the slider value but stays in the box, so
            // typing can continue.
            float v; float nv = float.TryParse(buf, out v) ? Mathf.Clamp(v, min, max) : sv;
            GUILayout.EndHorizontal();
            return nv;
        }

        /// <summary>
        /// Both rows are drawn every frame. Preview runs only when a value changed, and PreviewLive
        /// returns at once unless mode is 0.
        /// </summary>
        private void DrawFinishBuilder()
        {
            float m = SliderNum("Metal", bMetal, 0f, 1f, ref bufMetal);
            float s = SliderNum("Shine", bSmooth, 0f, 1f, ref bufShine);
            if (m != bMetal || s != bSmooth) { bMetal = m; bSmooth = s; PreviewLive(true, false); }
            newName = GUILayout.TextField(newName);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Apply"))
            {
                // Copies the builder into a finish-only recipe, so colours are left alone, and
                // arms the custom brush.
                cuSetFinish = true; cuColored = false;
                brushCustom = true; brushReset = 0; brushLabel = "Custom finish";
                cuMetal = bMetal; cuSmooth = bSmooth; cuDetail = bDetail;
                if (mode == 0) ApplyCustomTo(GetParts(), false, null);
            }
            // The preset stores bMetal and bSmooth along with the current builder colour.
            if (GUILayout.Button("Save")) AddPreset(userFinish, false);
            // Nulling the buffers lets SliderNum re-seed them from zero on the next draw.
            if (GUILayout.Button("Reset")) { bMetal = 0f; bSmooth = 0f; bufMetal = bufShine = null; PreviewLive(true, false); }
            GUILayout.EndHorizontal();
            GUILayout.Label(mode == 0 ? "Drag (or type) to preview on the WHOLE vessel." : "Point at a part, then drag to preview it live.", hintStyle);
        }

        /// <summary>
        /// All widgets share pH, pS, pV and pBright. Each edit writes the HSV state, resets the
        /// other widgets' buffers, and previews the colour.
        /// </summary>
        private void DrawColorBuilder()
        {
            EnsurePickerTex();
            GUILayout.BeginHorizontal();
            Swatch(BuilderColor());
            if (GUILayout.Button(eyedrop ? "click!" : "pick", GUILayout.Width(48)))
            {
                eyedrop = true;
                ScreenMessages.PostScreenMessage("Eyedropper: click anything on screen to grab its colour", 3f, ScreenMessageStyle.UPPER_LEFT);
            }
            GUILayout.Label("#", builderLabel, GUILayout.Width(14));
            // Recomputed from HSV every frame and never includes pBright, so brightness never
            // shows in the hex.
            string hex = RgbToHex(Color.HSVToRGB(pH, pS, pV));
            string hbuf = hexBuf ?? hex;
            // Partial text like "#FF" stays in hexBuf and visible. Once six hex digits parse, HSV
            // updates and the RGB rows follow.
            string htyped = GUILayout.TextField(hbuf, GUILayout.Width(84));
            if (htyped != hbuf)
            {
                hexBuf = htyped;
                Color hc;
                if (TryHex(htyped, out hc)) { Color.RGBToHSV(hc, out pH, out pS, out pV); SyncRgbBufs(); PreviewLive(false, true); }
            }
            else if (hexBuf != null && hbuf == hex) hexBuf = null;   // caught up with the drag
            GUILayout.EndHorizontal();

            // The SV square reads svTex, which EnsurePickerTex above has already brought up to
            // date for the current hue.
            DrawSVSquare();
            DrawHueBar();

            /* The same colour in 0-255 RGB, exact to the digit. Typing one
               moves the wheel and syncs hex, sliders and the textures. */
            Color got = Color.HSVToRGB(pH, pS, pV);
            // These rows edit the 0-255 view of the HSV colour. Comparing rounded values keeps
            // round-trip noise (127.9998 against 128) from counting as an edit.
            float nr = SliderNum("R", got.r * 255f, 0f, 255f, ref bufR);
            float ng = SliderNum("G", got.g * 255f, 0f, 255f, ref bufG);
            float nb = SliderNum("B", got.b * 255f, 0f, 255f, ref bufB);
            if (Mathf.RoundToInt(nr) != Mathf.RoundToInt(got.r * 255f) ||
                Mathf.RoundToInt(ng) != Mathf.RoundToInt(got.g * 255f) ||
                Mathf.RoundToInt(nb) != Mathf.RoundToInt(got.b * 255f))
            {
                // Converted back to HSV. hexBuf is nulled so the hex box follows.
                Color.RGBToHSV(new Color(nr / 255f, ng / 255f, nb / 255f), out pH, out pS, out pV);
                hexBuf = null; PreviewLive(false, true);
            }

            // brightness above 1 pushes the colour hotter than its own texture
            float nBright = SliderNum("Brightness", pBright, 0f, 2f, ref bufBright);
            // pBright only scales the output in BuilderColor; e.g. white at 1.5 gives (1.5, 1.5,
            // 1.5).
            if (nBright != pBright) { pBright = nBright; PreviewLive(false, true); }

            newName = GUILayout.TextField(newName);
            GUILayout.BeginHorizontal();
            // Applies a colour-only recipe. It passes eyedropExclude, so a colour taken from a
            // part does not repaint that part.
            if (GUILayout.Button("Apply"))
            {
                cuSetFinish = false; cuColored = true;
                brushCustom = true; brushReset = 0; brushLabel = "Custom colour";
                cuColor = BuilderColor();
                if (mode == 0) ApplyCustomTo(GetParts(), false, eyedropExclude);
            }
            if (GUILayout.Button("Save")) AddPreset(userColor, true);
            if (GUILayout.Button("Reset"))
            {
                // Back to white at brightness 1. svHueKey -1 forces the SV texture to rebuild for
                // hue 0.
                pH = 0f; pS = 0f; pV = 1f; pBright = 1f; hexBuf = null;
                bufBright = bufR = bufG = bufB = null; svHueKey = -1;
                eyedropExclude = null;
                PreviewLive(false, true);
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("Brightness above 1 pushes the colour brighter than its texture.", hintStyle);
        }

        // ---- colour-wheel textures (built once, repainted when hue changes) ----

        private void EnsurePickerTex()
        {
            // Built once. Column x gets hue x/119, so columns 0 and 119 are both red (hue 0 and
            // 1).
            if (hueTex == null)
            {
                const int w = 120, h = 12;
                hueTex = new Texture2D(w, h);
                Color[] cols = new Color[w * h];
                for (int x = 0; x < w; x++)
                {
                    Color c = Color.HSVToRGB((float)x / (w - 1), 1f, 1f);
                    for (int yy = 0; yy < h; yy++) cols[yy * w + x] = c;
                }
                hueTex.SetPixels(cols); hueTex.Apply();
            }
            if (markTex == null)
            {
                // A 1x1 white texture that GUI.color tints for the two markers.
                markTex = new Texture2D(1, 1);
                markTex.SetPixel(0, 0, Color.white);
                markTex.Apply();
            }
            // Keyed on hue in whole degrees (pH 0.5 gives 180). Only a key change repaints, so S/V
            // drags cost nothing, and a hue change smaller than about half a degree reuses the old
            // texture.
            int hkey = Mathf.RoundToInt(pH * 360f);
            if (svTex == null || hkey != svHueKey)
            {
                svHueKey = hkey;
                const int w = 120, h = 84;
                // The texture object is reused; only its pixels are rewritten.
                if (svTex == null) svTex = new Texture2D(w, h);
                Color[] cols = new Color[w * h];
                for (int yy = 0; yy < h; yy++)
                {
                    // Row 0 is value 0. Texture rows start at the bottom, so black lands at the
                    // bottom of the drawn square, matching the marker maths in DrawSVSquare.
                    float v = (float)yy / (h - 1);
                    for (int x = 0; x < w; x++)
                        cols[yy * w + x] = Color.HSVToRGB(pH, (float)x / (w - 1), v);
                }
                svTex.SetPixels(cols); svTex.Apply();
            }
        }

        private void DrawSVSquare()
        {
            // Reserves a strip 84 high. Example marker: pS 0.5 and pV 0.75 sit halfway across and
            // a quarter down, because GUI y grows downward.
            const float w = 220f, h = 84f;
            Rect r = GUILayoutUtility.GetRect(w, h, GUILayout.Height(h));
            GUI.DrawTexture(r, svTex);
            float mx = r.x + pS * r.width;
            float my = r.y + (1f - pV) * r.height;
            Color old = GUI.color;
            // The marker is black on the bright upper half and white on the dark lower half.
            GUI.color = (pV > 0.5f) ? Color.black : Color.white;
            GUI.DrawTexture(new Rect(mx - 3, my - 3, 6, 6), markTex);
            GUI.color = old;
            Event e = Event.current;
            // Clicks and drags inside the square set S and V from the mouse. e.Use() consumes the
            // event so no other control handles it.
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && r.Contains(e.mousePosition))
            {
                pS = Mathf.Clamp01((e.mousePosition.x - r.x) / r.width);
                pV = Mathf.Clamp01(1f - (e.mousePosition.y - r.y) / r.height);
                hexBuf = null; SyncRgbBufs(); PreviewLive(false, true); e.Use();
            }
        }

        private void DrawHueBar()
        {
            const float w = 220f, h = 14f;
            // Only horizontal position matters: hue is the fraction across the bar, clamped to
            // 0-1.
            Rect r = GUILayoutUtility.GetRect(w, h, GUILayout.Height(h));
            GUI.DrawTexture(r, hueTex);
            float mx = r.x + pH * r.width;
            Color old = GUI.color;
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(mx - 2, r.y, 4, r.height), markTex);
            GUI.color = old;
            Event e = Event.current;
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && r.Contains(e.mousePosition))
            {
                pH = Mathf.Clamp01((e.mousePosition.x - r.x) / r.width);
                hexBuf = null; SyncRgbBufs(); PreviewLive(false, true); e.Use();
            }
        }

        // the RGB boxes track the wheel while you drag it
        private void SyncRgbBufs()
        {
            Color c = Color.HSVToRGB(pH, pS, pV);
            // Writes whole numbers, so after a drag the rows show "128" rather than two-decimal
            // text.
            bufR = Mathf.RoundToInt(c.r * 255f).ToString();
            bufG = Mathf.RoundToInt(c.g * 255f).ToString();
            bufB = Mathf.RoundToInt(c.b * 255f).ToString();
        }

        private void LoadPickerColour(Color c)
        {
            // Clamped first, because an HDR channel above 1 would give RGBToHSV a value above 1,
            // outside the square's range.
            Color cc = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b));
            Color.RGBToHSV(cc, out pH, out pS, out pV);   // default (white) comes out hue 0 / sat 0
            // Brightness goes back to 1, so a preset's HDR scale is not kept. svHueKey -1 forces
            // the SV repaint.
            pBright = 1f; bufBright = null; hexBuf = null; svHueKey = -1; eyedropExclude = null; SyncRgbBufs();
        }

        // colour -> "#RRGGBB", channels clamped to 0-255.
        private static string RgbToHex(Color c)
        {
            // Example: (1, 0.5, 0) gives 255, 128, 0 and "#FF8000". The clamp keeps HDR channels
            // from producing more than two digits.
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
            return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }

        /// <summary>
        /// Reads only the first six characters after trimming '#', so "FF8000AA" still parses. A
        /// bad digit throws in Convert and returns false, with c left white.
        /// </summary>
        private static bool TryHex(string s, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim().TrimStart('#');
            if (s.Length < 6) return false;
            try
            {
                int r = Convert.ToInt32(s.Substring(0, 2), 16);
                int g = Convert.ToInt32(s.Substring(2, 2), 16);
                int b = Convert.ToInt32(s.Substring(4, 2), 16);
                c = new Color(r / 255f, g / 255f, b / 255f);
                return true;
            }
            catch { return false; }
        }

        // read one pixel back from the screen. Needs a frame already rendered,
        // hence the wait. Reads the real framebuffer so it gets the model's actual colour.
        private IEnumerator SamplePixel(Vector3 mousePos)
        {
            // Waiting for end of frame makes ReadPixels see the finished frame.
            yield return new WaitForEndOfFrame();
            try
            {
                // Input.mousePosition and ReadPixels both use a bottom-left origin, so no y flip
                // is needed. The clamp keeps the 1x1 read on screen.
                int px = Mathf.Clamp((int)mousePos.x, 0, Screen.width - 1);
                int py = Mathf.Clamp((int)mousePos.y, 0, Screen.height - 1);
                Texture2D tex = new Texture2D(1, 1, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(px, py, 1, 1), 0, 0);
                tex.Apply();
                Color c = tex.GetPixel(0, 0);
                // The temporary texture is destroyed right after the read.
                Destroy(tex);
                // Loads the sample into the builder at brightness 1 and refreshes the hex, RGB and
                // SV state.
                Color.RGBToHSV(c, out pH, out pS, out pV);
                pBright = 1f; bufBright = null;
                hexBuf = null; svHueKey = -1; SyncRgbBufs();
                // apply right away - a picked colour that isn't applied feels broken.
                cuSetFinish = false; cuColored = true;
                brushCustom = true; brushReset = 0; brushLabel = "Eyedropped colour";
                cuColor = BuilderColor();
                // the clicked part itself is left untouched
                string keptName = eyedropExclude != null && eyedropExclude.partInfo != null
                    ? eyedropExclude.partInfo.title : "nothing";
                // Whole-vessel mode paints at once, skipping the clicked part. Spot mode only arms
                // the brush for P.
                if (mode == 0)
                {
                    ApplyCustomTo(GetParts(), false, eyedropExclude);
                    ScreenMessages.PostScreenMessage("Picked " + RgbToHex(c) + " -> painted vessel (kept: " + keptName + ")",
                        4f, ScreenMessageStyle.UPPER_LEFT);
                }
                else ScreenMessages.PostScreenMessage("Picked " + RgbToHex(c) + " -> press P to paint (won't touch: " + keptName + ")",
                        4f, ScreenMessageStyle.UPPER_LEFT);
            }
            catch (Exception e) { Debug.LogError("[ReforgedPainter] eyedropper failed: " + e.Message); }
        }

        private Color BuilderColor()
        {
            Color c = Color.HSVToRGB(pH, pS, pV);
            // Example: HSV (0, 1, 1) at pBright 2 gives (2, 0, 0).
            return new Color(c.r * pBright, c.g * pBright, c.b * pBright);   // HDR: saved channels may exceed 1
        }

        private void PreviewLive(bool finish, bool color)
        {
            // Previews only in whole-vessel mode. In spot mode nothing changes until Apply or P.
            if (mode != 0) return;
            List<Part> parts = GetParts();
            for (int i = 0; i < parts.Count; i++)
            {
                if (color && parts[i] == eyedropExclude) continue; // the eyedropped part stays as it is
                PreviewPart(parts[i], finish, color);
            }
        }

        private void PreviewPart(Part part, bool finish, bool color)
        {
            ModuleRfsCustom m = part.Modules.GetModule<ModuleRfsCustom>();
            if (m == null) return;
            // Finish wins if both flags are set. The preview writes straight to ModuleRfsCustom
            // without switching any B9 subtype.
            if (finish) m.SetFinish(bMetal, bSmooth, bDetail);
            else if (color) m.SetColour(BuilderColor());
        }

        /// <summary>
        /// Clicking a colour preset also loads its colour into the picker. A finish preset copies
        /// its three stored scalars into the recipe.
        /// </summary>
        private void DrawUserPresets(List<Preset> list, bool isColor)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Preset p = list[i];
                GUILayout.BeginHorizontal();
                if (isColor) Swatch(new Color(p.r, p.g, p.b));
                if (GUILayout.Button(p.name, GUILayout.Height(30)))
                {
                    brushCustom = true; brushReset = 0; brushLabel = p.name;
                    if (isColor) { cuSetFinish = false; cuColored = true; cuColor = new Color(p.r, p.g, p.b); LoadPickerColour(cuColor); }
                    else { cuSetFinish = true; cuColored = false; cuMetal = p.metal; cuSmooth = p.smooth; cuDetail = p.detail; }
                    if (mode == 0) ApplyCustomTo(GetParts(), false, null);
                }
                if (GUILayout.Button("x", GUILayout.Width(30), GUILayout.Height(30)))
                {
                    // RemoveAt shifts the indices, so the loop breaks at once after closing the
                    // row it opened. The rest redraw next frame.
                    list.RemoveAt(i); SavePresets(); GUILayout.EndHorizontal(); break;
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Every preset stores both the finish and the colour values. isColor decides which list it
        /// joins and which values a click uses.
        /// </summary>
        private void AddPreset(List<Preset> list, bool isColor)
        {
            Preset p = new Preset();
            // An empty name falls back to "Colour" or "Finish". Duplicate names are allowed.
            p.name = string.IsNullOrEmpty(newName) ? (isColor ? "Colour" : "Finish") : newName;
            p.isColor = isColor; p.metal = bMetal; p.smooth = bSmooth; p.detail = bDetail;
            Color c = BuilderColor(); p.r = c.r; p.g = c.g; p.b = c.b;
            list.Add(p);
            SavePresets();
            ScreenMessages.PostScreenMessage("Saved preset '" + p.name + "'", 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        // ---- Save/load presets to a .cfg ----

        private static string PresetsPath()
        {
            // Stored under the game's GameData tree. SavePresets creates the PluginData folder
            // when it is missing.
            return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/ReforgedMaterials/Switcher/PluginData/RfsPresets.cfg");
        }

        /// <summary>
        /// The lists are cleared only after the file exists and loads, so a missing or unreadable
        /// file keeps the current entries. A failure part-way keeps whatever loaded so far.
        /// </summary>
        private static void LoadPresets()
        {
            try
            {
                string path = PresetsPath();
                if (!File.Exists(path)) return;
                ConfigNode root = ConfigNode.Load(path);
                if (root == null) return;
                userFinish.Clear(); userColor.Clear();
                ConfigNode[] nodes = root.GetNodes("RFS_PRESET");
                for (int i = 0; i < nodes.Length; i++)
                {
                    ConfigNode n = nodes[i];
                    Preset p = new Preset();
                    p.name = n.GetValue("name");
                    // Any type other than "color" loads as a finish.
                    p.isColor = n.GetValue("type") == "color";
                    // A missing or bad number becomes 0, because TryParse sets its out value to 0
                    // on failure.
                    float.TryParse(n.GetValue("metal"), out p.metal);
                    float.TryParse(n.GetValue("smooth"), out p.smooth);
                    float.TryParse(n.GetValue("detail"), out p.detail);
                    float.TryParse(n.GetValue("r"), out p.r);
                    float.TryParse(n.GetValue("g"), out p.g);
                    float.TryParse(n.GetValue("b"), out p.b);
                    if (p.isColor) userColor.Add(p); else userFinish.Add(p);
                }
            }
            catch (Exception e) { Debug.LogError("[ReforgedPainter] load presets failed: " + e.Message); }
        }

        /// <summary>
        /// Rewrites the whole file from both lists, finishes first. Load sorts entries back by
        /// type, so only the order within each list matters.
        /// </summary>
        private static void SavePresets()
        {
            try
            {
                ConfigNode root = new ConfigNode();
                AddPresetNodes(root, userFinish);
                AddPresetNodes(root, userColor);
                string path = PresetsPath();
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                root.Save(path);
            }
            catch (Exception e) { Debug.LogError("[ReforgedPainter] save presets failed: " + e.Message); }
        }

        private static void AddPresetNodes(ConfigNode root, List<Preset> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Preset p = list[i];
                ConfigNode n = root.AddNode("RFS_PRESET");
                n.AddValue("name", p.name);
                n.AddValue("type", p.isColor ? "color" : "finish");
                n.AddValue("metal", p.metal);
                n.AddValue("smooth", p.smooth);
                n.AddValue("detail", p.detail);
                n.AddValue("r", p.r); n.AddValue("g", p.g); n.AddValue("b", p.b);
            }
        }

        /// <summary>
        /// Parallel lists filled by RefreshColors. Index i of one matches index i of the other.
        /// </summary>
        private readonly List<string> colorNames = new List<string>();
        private readonly List<Color> colorCols = new List<Color>();
        /// <summary>
        /// Shown in the window and in the apply messages. "(none yet)" until a brush is armed.
        /// </summary>
        private string brushLabel = "(none yet)";

        // ---- finish/colour builder state ----
        private bool cuSetFinish = true;
        private float cuDetail = bDetail;
        private Color cuColor = Color.white;
        /// <summary>
        /// HSV on a 0-1 scale plus the brightness multiplier. The defaults give white.
        /// </summary>
        private float pH = 0f, pS = 0f, pV = 1f, pBright = 1f;
        private string newName = "My preset";
        /// <summary>
        /// -1 never equals a rounded hue, so setting it forces EnsurePickerTex to rebuild the SV
        /// texture.
        /// </summary>
        private int svHueKey = -1;

        /// <summary>
        /// Fills the list from all SIMPLE_REPAINT_COLORS config tables, de-duplicated by name. If
        /// none are found, it falls back to the subtype names of the first SimpleRepaint switch on
        /// the current vessel, drawn in gray.
        /// </summary>
        private void RefreshColors()
        {
            colorNames.Clear(); colorCols.Clear();

            // config colour table, e.g. SimpleRepaint.cfg
            if (GameDatabase.Instance != null)
            {
                ConfigNode[] tables = GameDatabase.Instance.GetConfigNodes("SIMPLE_REPAINT_COLORS");
                for (int k = 0; k < tables.Length; k++)
                {
                    ConfigNode[] col = tables[k].GetNodes();
                    for (int j = 0; j < col.Length; j++)
                    {
                        string nm = col[j].GetValue("name");
                        // Entries with no name, or named NOT_USED, are skipped.
                        if (string.IsNullOrEmpty(nm) || nm == "NOT_USED") continue;
                        if (colorNames.Contains(nm)) continue;
                        colorNames.Add(nm); colorCols.Add(ParseCol(col[j].GetValue("color")));
                    }
                }
            }
            // Index 0 becomes the SR_Original reset entry, which Pretty shows as "Original
            // (reset)".
            if (colorNames.Count > 0) { colorNames.Insert(0, "SR_Original"); colorCols.Insert(0, Color.gray); }
            else
            {
                List<Part> parts = GetParts();
                for (int i = 0; i < parts.Count; i++)
                {
                    List<PartModule> mods = parts[i].Modules.GetModules<PartModule>();
                    for (int j = 0; j < mods.Count; j++)
                    {
                        PartModule m = mods[j];
                        Type t = m.GetType();
                        // The switch module is matched by type name, so no compile-time reference
                        // to its assembly is needed.
                        if (t.Name != "ModuleB9PartSwitch") continue;
                        if (!ModuleIdIs(m, t, ColorModuleId)) continue;
                        CollectSubtypeNames(m, t, colorNames);
                        // Stops at the first module that yields names, padding colorCols with gray
                        // so both lists match.
                        if (colorNames.Count > 0)
                        {
                            for (int c = colorCols.Count; c < colorNames.Count; c++) colorCols.Add(Color.gray);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the module's "subtypes" field, public or not, and takes each entry's Name
        /// property, falling back to a subtypeName field when that is empty. Empty and duplicate
        /// names are skipped, and a reflection error is logged while the names gathered so far are
        /// kept.
        /// </summary>
        private static void CollectSubtypeNames(PartModule m, Type t, List<string> outList)
        {
            try
            {
                FieldInfo fi = t.GetField("subtypes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi == null) return;
                IEnumerable en = fi.GetValue(m) as IEnumerable;
                if (en == null) return;
                foreach (object st in en)
                {
                    if (st == null) continue;
                    Type stt = st.GetType();
                    string name = null;
                    PropertyInfo pn = stt.GetProperty("Name");
                    if (pn != null && pn.CanRead) name = pn.GetValue(st, null) as string;
                    if (string.IsNullOrEmpty(name))
                    {
                        FieldInfo fn = stt.GetField("subtypeName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (fn != null) name = fn.GetValue(st) as string;
                    }
                    if (!string.IsNullOrEmpty(name) && !outList.Contains(name)) outList.Add(name);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[ReforgedPainter] subtype scan failed: " + e.Message);
            }
        }

        private static bool ModuleIdIs(PartModule m, Type t, string id)
        {
            // GetField with no binding flags finds only a public field. A module without a public
            // moduleID never matches.
            FieldInfo f = t.GetField("moduleID");
            if (f == null) return false;
            object v = f.GetValue(m);
            return v != null && v.ToString() == id;
        }

        /// <summary>
        /// Example: "rfs_dark_blue" becomes "dark blue" and then "Dark Blue". "rfs_" is removed
        /// wherever it appears, not just at the start.
        /// </summary>
        private static string Pretty(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            if (raw == "SR_Original") return "Original (reset)";
            string s = raw.Replace("rfs_", "").Replace('_', ' ').Trim();
            StringBuilder sb = new StringBuilder(s.Length);
            bool cap = true;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // A space re-arms capitalisation for the next character. Letters after the first
                // keep their case.
                if (ch == ' ') { cap = true; sb.Append(ch); continue; }
                sb.Append(cap ? char.ToUpper(ch) : ch);
                cap = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the editor ship in the editors and the active vessel in flight. In any other scene,
        /// or before either exists, it returns an empty list, so vessel-wide actions do nothing.
        /// </summary>
        private List<Part> GetParts()
        {
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                return EditorLogic.fetch.ship.parts;
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null)
                return FlightGlobals.ActiveVessel.parts;
            return new List<Part>();
        }

        // Switch ALL B9PartSwitch modules on a part whose moduleID matches.
        internal static bool SwitchPart(Part part, string subtypeName, string moduleId)
        {
            // Returns true if at least one matching module reported a switch. A part with no
            // matching module returns false, and the name itself is not checked here.
            bool any = false;
            List<PartModule> mods = part.Modules.GetModules<PartModule>();
            for (int i = 0; i < mods.Count; i++)
            {
                PartModule m = mods[i];
                Type t = m.GetType();
                if (t.Name != "ModuleB9PartSwitch") continue;
                if (!ModuleIdIs(m, t, moduleId)) continue;
                if (SwitchOne(m, t, subtypeName)) any = true;
            }
            return any;
        }

        /// <summary>
        /// Colour subtypes first clear any custom colour and then switch directly. Finish subtypes
        /// go through ForceFinish, which handles custom-finish clearing, Auto resolution and parts
        /// without a switch. The count is of parts that reported success.
        /// </summary>
        private void ApplyTo(List<Part> parts, string subtypeName, string moduleId, bool spot)
        {
            int sw = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                if (moduleId != FinishModuleId)
                {
                    ModuleRfsCustom cu = parts[i].Modules.GetModule<ModuleRfsCustom>();
                    if (cu != null) cu.ClearColour();
                    if (SwitchPart(parts[i], subtypeName, moduleId)) sw++;
                    continue;
                }
                if (ForceFinish(parts[i], subtypeName)) sw++;
            }
            ScreenMessages.PostScreenMessage((spot ? "Spot: '" : "Vessel: '") + Pretty(subtypeName) + "' -> " + sw + " parts",
                3f, ScreenMessageStyle.UPPER_LEFT);
        }

        // Applies a finish: through the B9 finish switch where the part has one,
        // otherwise by setting FinishVals directly on ModuleRfsCustom.
        private bool ForceFinish(Part part, string name)
        {
            ModuleRfsCustom cu = part.Modules.GetModule<ModuleRfsCustom>();
            bool hadCustomFinish = cu != null && cu.rfsSetFinish;
            // Clearing runs before the switch, and hadCustomFinish is read before clearing, because
            // after ClearFinish the flag no longer shows whether a custom finish was on.
            if (cu != null) cu.ClearFinish();    // real switching replaces the custom finish

            // Resolved after clearing, so AutoPlane and AutoRocket reach both the switch and the
            // FinishVals lookup as their per-part names.
            string resolved = ResolveFinishForPart(part, name);
            if (HasFinishModule(part))
            {
                // after a custom finish, switch to another subtype first so the target is re-applied
                if (hadCustomFinish) SwitchPart(part, resolved == "Stock" ? "Default" : "Stock", FinishModuleId);
                // Example: after a custom finish, applying "Stock" first switches to "Default" and
                // then "Stock", while applying "Chrome" goes through "Stock" first.
                return SwitchPart(part, resolved, FinishModuleId);
            }
            // no B9 switch on this part: set the material values directly
            if (cu != null)
            {
                float[] vals;
                // Example: "Matte" sets (0.1, 0, 0.72). Names with no entry, such as "Default",
                // return false and leave the finish cleared.
                if (FinishVals.TryGetValue(resolved, out vals))
                { cu.SetFinish(vals[0], vals[1], vals[2]); return true; }
            }
            return false;
        }

        private static bool HasFinishModule(Part part)
        {
            List<PartModule> mods = part.Modules.GetModules<PartModule>();
            for (int i = 0; i < mods.Count; i++)
            {
                PartModule m = mods[i];
                // True for the first module whose type name and public moduleID both match
                // rfsFinish.
                if (m.GetType().Name == "ModuleB9PartSwitch" && ModuleIdIs(m, m.GetType(), FinishModuleId)) return true;
            }
            return false;
        }

        private static bool SwitchOne(PartModule m, Type t, string name)
        {
            try
            {
                // Prefers the SwitchSubtype(string) overload. Otherwise it sets CurrentSubtypeName
                // when writable and calls the parameterless SwitchSubtype. Either path returns
                // true once a method is invoked, whether or not the name is a known subtype.
                MethodInfo mi = t.GetMethod("SwitchSubtype", new Type[] { typeof(string) });
                if (mi != null) { mi.Invoke(m, new object[] { name }); return true; }
                MethodInfo m0 = t.GetMethod("SwitchSubtype", Type.EmptyTypes);
                if (m0 != null)
                {
                    PropertyInfo pn = t.GetProperty("CurrentSubtypeName");
                    if (pn != null && pn.CanWrite) pn.SetValue(m, name, null);
                    m0.Invoke(m, null);
                    return true;
                }
            }
            catch (Exception e)
            {
                // Exceptions raised by reflection or inside the invoked method are logged here,
                // and the method returns false.
                Debug.LogError("[ReforgedPainter] switch failed: " + e.Message);
            }
            return false;
        }
    }
}
