/*
 * ModuleRfsCustom keeps a per-part surface finish (metal, smoothness, detail) and an RGB tint in
 * persistent fields, and writes them into the materials of the part's own renderers. The Set
 * methods raise the flags and apply at once. The Clear methods only lower flags, and clearing
 * colour also whitens _Color. On start it calls FinishPainter.SwitchPart for whichever options are
 * saved, then reapplies. Fairing parts also reapply in the editor, both on every ship change and
 * every 0.3 s. The two empty subclasses let FinishPainter run in editor and flight scenes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Expansions;

namespace RfsFinishPainter
{
    /// <summary>
    /// editor连接器，防止unity初始化时找不到对应的addon
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class FinishPainterEditor : FinishPainter { }

    /// <summary>
    /// flight连接器，防止unity初始化时找不到对应的addon
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class FinishPainterFlight : FinishPainter { }

    /// <summary>
    /// RFS模块的部件添加自己的材质丰富化更改逻辑
    /// </summary>
    public class ModuleRfsCustom : PartModule
    {
        // rfsActive = rfsSetFinish || rfsColored，为true才会apply
        [KSPField(isPersistant = true)]
        public bool rfsActive = false;

        // 这两个可以分开存储
        [KSPField(isPersistant = true)]
        public bool rfsSetFinish = false;
        /// <summary>
        /// Finish numbers are kept even after ClearFinish, so the next SetFinish or reload
        /// overwrites them rather than starting from defaults.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float rfsMetal = 0;
        [KSPField(isPersistant = true)]
        public float rfsSmooth = 0;
        [KSPField(isPersistant = true)]
        public float rfsDetail = 1;

        [KSPField(isPersistant = true)]
        public bool rfsColored = false;
        /// <summary>
        /// Only RGB is persisted. ApplyToMaterials builds new Color(r, g, b), whose alpha is 1.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float rfsR = 1, rfsG = 1, rfsB = 1;

        // 材质属性ID缓存
        private static readonly int IdMetal = Shader.PropertyToID("_Metal");
        private static readonly int IdSmooth = Shader.PropertyToID("_Smoothness");
        private static readonly int IdDetail = Shader.PropertyToID("_Detail");
        private static readonly int IdColor = Shader.PropertyToID("_Color");
        /// <summary>
        /// Unity Standard-shader names. ApplyToMaterials writes rfsMetal into both _Metal and
        /// _Metallic, and rfsSmooth into both _Smoothness and _Glossiness.
        /// </summary>
        private static readonly int IdMetallic = Shader.PropertyToID("_Metallic");
        private static readonly int IdGloss = Shader.PropertyToID("_Glossiness");

        /// <summary>
        /// Set once in OnStart. It gates the event subscription, its removal and the Update loop.
        /// </summary>
        private bool isFairing = false;

        public override void OnStart(StartState state)
        {
            var pms = part.Modules.GetModules<PartModule>();
            for (int i = 0; i < pms.Count; i++)
            {
                // Case-insensitive substring match on the module's type name. Any module whose
                // type name contains "Fairing" marks the part.
                if (pms[i].GetType().Name.IndexOf("Fairing", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isFairing = true;
                    break;
                }
            }
            // Subscribes only when isFairing is true. OnDestroy checks the same flag, so every Add
            // is paired with a Remove.
            if (isFairing)
                GameEvents.onEditorShipModified.Add(OnShipModified);
        }

        private void OnDestroy()
        {
            if (isFairing)
                GameEvents.onEditorShipModified.Remove(OnShipModified);
        }

        /// <summary>
        /// The ShipConstruct argument is ignored, and any ship change triggers a full reapply.
        /// </summary>
        private void OnShipModified(ShipConstruct s)
        {
            if (rfsActive) ApplyToMaterials();
        }

        /// <summary>
        /// Starts at 0, so the first qualifying Update applies immediately.
        /// </summary>
        private float reapplyTimer;

        void Update()
        {
            if (!isFairing || !rfsActive || !HighLogic.LoadedSceneIsEditor) return;
            reapplyTimer -= Time.deltaTime;
            if (reapplyTimer > 0) return;
            // Throttles reapplying. At 60 fps, about 18 frames pass between calls.
            reapplyTimer = 0.3f;
            ApplyToMaterials();
        }

        public override void OnStartFinished(StartState state)
        {
            // The SwitchPart calls come before ApplyToMaterials, so the stored values are written
            // onto whatever materials exist after switching.
            if (rfsColored)
                FinishPainter.SwitchPart(part, "SR_Original", "SimpleRepaint");
            if (rfsActive && rfsSetFinish)
                FinishPainter.SwitchPart(part, "Default", "rfsFinish");
            if (rfsActive) ApplyToMaterials();
        }

        public void SetFinish(float metal, float smooth, float detail)
        {
            rfsActive = true;
            rfsSetFinish = true;
            rfsMetal = metal;
            rfsSmooth = smooth;
            rfsDetail = detail;
            ApplyToMaterials();
        }

        public void SetColour(Color c)
        {
            rfsActive = true;
            rfsColored = true;
            rfsR = c.r; rfsG = c.g; rfsB = c.b;
            ApplyToMaterials();
        }

        public void SetBoth(float metal, float smooth, float detail, Color c)
        {
            rfsActive = true;
            rfsSetFinish = true;
            rfsColored = true;
            rfsMetal = metal;
            rfsSmooth = smooth;
            rfsDetail = detail;
            rfsR = c.r; rfsG = c.g; rfsB = c.b;
            ApplyToMaterials();
        }

        /// <summary>
        /// Writes nothing to materials, so finish values already set stay on the current materials.
        /// </summary>
        public void ClearFinish()
        {
            rfsSetFinish = false;
            // Stays active if a colour is still set.
            rfsActive = rfsColored;
        }

        public void ClearColour()
        {
            rfsColored = false;
            rfsActive = rfsSetFinish;
            // Sets _Color to white on every own material, whatever colour it had before.
            SetColorWhite();
        }

        public void ClearAll()
        {
            rfsSetFinish = false;
            rfsColored = false;
            rfsActive = false;
            SetColorWhite();
        }

        /// <summary>取本Part自己的Renderer，剔除子Part的（避免整船被改）</summary>
        private Renderer[] OwnRenderers()
        {
            // With no part there are no renderers, and callers loop over an empty array.
            if (part == null) return new Renderer[0];
            // The true argument includes renderers on inactive objects.
            var all = part.GetComponentsInChildren<Renderer>(true);
            var list = new List<Renderer>(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                // The nearest Part up the hierarchy owns the renderer. Renderers under attached
                // child parts resolve to those parts and are skipped, while renderers with no Part
                // ancestor are kept.
                Part owner = all[i].GetComponentInParent<Part>();
                if (owner == null || owner == part)
                    list.Add(all[i]);
            }
            return list.ToArray();
        }

        private void SetColorWhite()
        {
            if (part == null) return;
            var rs = OwnRenderers();
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null) continue;
                // Renderer.materials gives this renderer its own material instances, so edits do
                // not reach other parts sharing the source material.
                var mats = rs[i].materials;
                for (int j = 0; j < mats.Length; j++)
                    if (mats[j] != null && mats[j].HasProperty(IdColor))
                        mats[j].SetColor(IdColor, Color.white);
            }
        }

        private void ApplyToMaterials()
        {
            if (part == null) return;
            var rs = OwnRenderers();
            Color c = new Color(rfsR, rfsG, rfsB);

            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null) continue;
                var mats = rs[i].materials;
                for (int j = 0; j < mats.Length; j++)
                {
                    Material mat = mats[j];
                    if (mat == null) continue;
                    // Each property is written only when the shader declares it. Finish values are
                    // written only while rfsSetFinish is true, and colour only while rfsColored is
                    // true.
                    if (rfsSetFinish && mat.HasProperty(IdMetal)) mat.SetFloat(IdMetal, rfsMetal);
                    if (rfsSetFinish && mat.HasProperty(IdSmooth)) mat.SetFloat(IdSmooth, rfsSmooth);
                    if (rfsSetFinish && mat.HasProperty(IdDetail)) mat.SetFloat(IdDetail, rfsDetail);
                    if (rfsSetFinish && mat.HasProperty(IdMetallic)) mat.SetFloat(IdMetallic, rfsMetal);
                    if (rfsSetFinish && mat.HasProperty(IdGloss)) mat.SetFloat(IdGloss, rfsSmooth);
                    if (rfsColored && mat.HasProperty(IdColor)) mat.SetColor(IdColor, c);
                }
            }
        }
    }
}
