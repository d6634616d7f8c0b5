// Stand-in for Unity's UI (UnityEngine.UI), TextMeshPro (TMPro), RoR2's HUD (RoR2.UI) and RoR2's camera rig
// (CameraRigController, CameraTargetParams, character camera params, camera states).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using RoR2;
using RoR2.UI;
using HG.BlendableTypes;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        Color tint = new Color(1f, 1f, 1f, 1f);
        public virtual Color color { get => tint; set => tint = value; }
        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>
        /// A material that was never set reads back as null in this stub, unlike Unity's Graphic,
        /// whose getter returns its default material in that case.
        /// </summary>
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        /// <summary>
        /// These origin enums keep only Bottom; Unity's OriginVertical also has Top, and its
        /// Origin180 also has Left, Top and Right.
        /// </summary>
        public enum OriginVertical { Bottom }
        public enum Origin180 { Bottom }

        float amount = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float fillAmount { get => amount; set => amount = Mathf.Clamp01(value); }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        /// <summary>
        /// Only these two of TextMeshPro's alignment values are defined in this stub; TextMeshPro
        /// declares many more, such as the other corners, edges and justified options.
        /// </summary>
        TopLeft = 257, Center = 514,
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        // No font here: each character is half an em wide and a line is 1.2 em tall.
        public float preferredWidth => content.Split('\n').Max(l => l.Length) * fontSize * 0.5f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }

    // Names the input action a key label shows ("PrimarySkill", "UtilitySkill"...).
    public class InputBindingDisplayController : MonoBehaviour
    {
        public string actionName;
    }

    // Shows one skill of the HUD's body: icon, stock, cooldown and ready state, refreshed every frame.
    public class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public GenericSkill targetSkill;
        public UnityEngine.UI.Image iconImage;
        public TMPro.TextMeshProUGUI stockText;
        public TMPro.TextMeshProUGUI cooldownText;
        public GameObject isReadyPanelObject;
        public GameObject isStockZeroPanelObject;

        void Update()
        {
            if (!targetSkill)
            {
                if (iconImage) iconImage.sprite = null;
                if (stockText) stockText.text = "";
                if (cooldownText) cooldownText.text = "";
                if (isReadyPanelObject) isReadyPanelObject.SetActive(false);
                return;
            }
            if (iconImage) iconImage.sprite = targetSkill.icon;
            if (stockText) stockText.text = targetSkill.maxStock > 1 ? targetSkill.stock.ToString() : "";
            float cooldown = targetSkill.cooldownRemaining;
            if (cooldownText) cooldownText.text = targetSkill.stock == 0 && cooldown > 0f ? Mathf.CeilToInt(cooldown).ToString() : "";
            if (isReadyPanelObject) isReadyPanelObject.SetActive(targetSkill.IsReady());
            if (isStockZeroPanelObject) isStockZeroPanelObject.SetActive(targetSkill.stock == 0);
        }
    }

    // One per local player. What the game's HUD prefab holds is built on Awake: a main container and four skill
    // icons (primary to special), each with "SkillBackgroundPanel/SkillKeyText" carrying its key label.
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();

        public GameObject mainContainer;
        public SkillIcon[] skillIcons;
        public LocalUser localUserViewer;
        public CharacterMaster targetMaster { get; set; }
        public GameObject targetBodyObject
        {
            get { var body = targetMaster ? targetMaster.GetBody() : null; return body ? body.gameObject : null; }
        }

        void Awake()
        {
            if (!mainContainer)
            {
                mainContainer = new GameObject("MainContainer", typeof(RectTransform));
                mainContainer.transform.SetParent(transform, false);
            }
            if (skillIcons == null || skillIcons.Length == 0)
                skillIcons = new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special }.Select(MakeIcon).ToArray();
        }

        SkillIcon MakeIcon(SkillSlot slot)
        {
            var root = Child(mainContainer.transform, "Skill" + slot + "Root");
            var icon = root.AddComponent<SkillIcon>();
            icon.targetSkillSlot = slot;
            icon.iconImage = Child(root.transform, "IconImage").AddComponent<UnityEngine.UI.Image>();
            icon.stockText = Child(root.transform, "StockText").AddComponent<HGTextMeshProUGUI>();
            icon.cooldownText = Child(root.transform, "CooldownText").AddComponent<HGTextMeshProUGUI>();
            icon.isReadyPanelObject = Child(root.transform, "IsReadyPanel");
            var key = Child(Child(root.transform, "SkillBackgroundPanel").transform, "SkillKeyText");
            key.AddComponent<HGTextMeshProUGUI>().text = slot.ToString();
            key.AddComponent<InputBindingDisplayController>().actionName = slot + "Skill";
            return icon;
        }

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        void Update()
        {
            if (localUserViewer != null) targetMaster = localUserViewer.cachedMaster;
            var body = targetMaster ? targetMaster.GetBody() : null;
            var locator = body ? body.skillLocator : null;
            if (skillIcons == null) return;
            foreach (var icon in skillIcons)
            {
                if (!icon) continue;
                icon.targetSkill = !locator ? null
                    : icon.targetSkillSlot == SkillSlot.Primary ? locator.primary
                    : icon.targetSkillSlot == SkillSlot.Secondary ? locator.secondary
                    : icon.targetSkillSlot == SkillSlot.Utility ? locator.utility
                    : icon.targetSkillSlot == SkillSlot.Special ? locator.special : null;
            }
        }
    }
}

namespace HG.BlendableTypes
{
    // A value with a weight: alpha 0 means "not set" when blending camera params; implicit conversions set alpha 1.
    [Serializable]
    public struct BlendableFloat
    {
        public float value, alpha;
        public BlendableFloat(float value, float alpha = 1f) { this.value = value; this.alpha = alpha; }
        public static implicit operator BlendableFloat(float value) => new BlendableFloat(value);
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    [Serializable]
    public struct BlendableVector3
    {
        public Vector3 value; public float alpha;
        public BlendableVector3(Vector3 value, float alpha = 1f) { this.value = value; this.alpha = alpha; }
        public static implicit operator BlendableVector3(Vector3 value) => new BlendableVector3(value);
        public override string ToString() => value.ToString();
    }

    [Serializable]
    public struct BlendableBool
    {
        public bool value; public float alpha;
        public BlendableBool(bool value, float alpha = 1f) { this.value = value; this.alpha = alpha; }
        public static implicit operator BlendableBool(bool value) => new BlendableBool(value);
    }
}

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
    }

    [Serializable]
    public struct CharacterCameraParamsData
    {
        public BlendableFloat minPitch, maxPitch, wallCushion, pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;
        public BlendableBool isFirstPerson;

        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData
        {
            minPitch = -70f, maxPitch = 70f, wallCushion = 0.1f, pivotVerticalOffset = 1.6f,
            idealLocalCameraPos = new Vector3(0f, 0f, -5f), fov = 60f, isFirstPerson = false,
        };

        // Moves every set field (alpha > 0) of dest toward src by t times that field's alpha.
        public static void Blend(in CharacterCameraParamsData src, ref CharacterCameraParamsData dest, float t)
        {
            Blend(src.minPitch, ref dest.minPitch, t); Blend(src.maxPitch, ref dest.maxPitch, t);
            Blend(src.wallCushion, ref dest.wallCushion, t); Blend(src.pivotVerticalOffset, ref dest.pivotVerticalOffset, t);
            Blend(src.fov, ref dest.fov, t);
            if (src.idealLocalCameraPos.alpha > 0f)
                dest.idealLocalCameraPos.value = Vector3.Lerp(dest.idealLocalCameraPos.value, src.idealLocalCameraPos.value, t * src.idealLocalCameraPos.alpha);
            if (src.isFirstPerson.alpha > 0f && t * src.isFirstPerson.alpha >= 0.5f) dest.isFirstPerson.value = src.isFirstPerson.value;
        }

        static void Blend(BlendableFloat src, ref BlendableFloat dest, float t)
        {
            if (src.alpha > 0f) dest.value = Mathf.Lerp(dest.value, src.value, t * src.alpha);
        }
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    // The camera parameters of a body: its base params plus overrides blended in and out over their transition times,
    // applied in priority order. currentCameraParamsData is the result, refreshed every frame.
    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        public struct CameraParamsOverrideHandle
        {
            internal Override target;
            public bool isValid => target != null;
        }

        internal sealed class Override
        {
            internal CameraParamsOverrideRequest request;
            internal float weight, duration;
            internal bool removing;
        }

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        public bool dontRaycastToPivot;
        public CharacterCameraParamsData currentCameraParamsData;
        readonly List<Override> overrides = new List<Override>();

        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var entry = new Override { request = request, duration = transitionDuration, weight = transitionDuration > 0f ? 0f : 1f };
            overrides.Add(entry);
            Recalculate();
            return new CameraParamsOverrideHandle { target = entry };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            if (handle.target != null && overrides.Contains(handle.target))
            {
                handle.target.removing = true;
                handle.target.duration = transitionDuration;
                if (transitionDuration <= 0f) overrides.Remove(handle.target);
                Recalculate();
            }
            return default;
        }

        void Awake() => Recalculate();

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (var o in overrides)
            {
                float step = o.duration > 0f ? dt / o.duration : 1f;
                o.weight = Mathf.Clamp01(o.weight + (o.removing ? -step : step));
            }
            overrides.RemoveAll(o => o.removing && o.weight <= 0f);
            Recalculate();
        }

        void Recalculate()
        {
            var data = cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;
            foreach (var o in overrides.OrderBy(o => o.request.priority))
                CharacterCameraParamsData.Blend(o.request.cameraParamsData, ref data, o.weight);
            currentCameraParamsData = data;
        }
    }

    // Follows its target from its camera params (pivot raised by pivotVerticalOffset, camera at idealLocalCameraPos
    // turned by pitch and yaw), or hands the state to an override provider, blending over the given time.
    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject target;
        public float baseFov = 60f;
        public float pitch, yaw;
        public CameraState currentCameraState;
        ICameraStateProvider overrideCam;
        CameraState blendFrom;
        float blendDuration, blendTime;

        public ICameraStateProvider overrideCamProvider => overrideCam;
        public bool isControlAllowed => overrideCam == null || overrideCam.IsUserControlAllowed(this);

        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            if (newOverrideCam == overrideCam) return;
            overrideCam = newOverrideCam;
            blendFrom = currentCameraState;
            blendDuration = lerpDuration;
            blendTime = 0f;
        }

        public bool IsOverrideCam(ICameraStateProvider testOverrideCam) => overrideCam == testOverrideCam;

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        void LateUpdate()
        {
            if (overrideCam is UnityEngine.Object o && !o) overrideCam = null;
            var state = TargetState();
            if (overrideCam != null) overrideCam.GetCameraState(this, ref state);
            blendTime += Time.deltaTime;
            float t = blendDuration > 0f ? Mathf.Clamp01(blendTime / blendDuration) : 1f;
            currentCameraState = new CameraState
            {
                position = Vector3.Lerp(blendFrom.position, state.position, t),
                rotation = Quaternion.Slerp(blendFrom.rotation, state.rotation, t),
                fov = Mathf.Lerp(blendFrom.fov, state.fov, t),
            };
        }

        CameraState TargetState()
        {
            var rotation = Quaternion.Euler(pitch, yaw, 0f);
            if (!target) return new CameraState { position = currentCameraState.position, rotation = rotation, fov = baseFov };
            var targetParams = target.GetComponent<CameraTargetParams>();
            var data = targetParams ? targetParams.currentCameraParamsData : CharacterCameraParamsData.basic;
            var pivotTransform = targetParams && targetParams.cameraPivotTransform ? targetParams.cameraPivotTransform : target.transform;
            var pivot = pivotTransform.position + Vector3.up * data.pivotVerticalOffset.value;
            return new CameraState
            {
                position = pivot + rotation * data.idealLocalCameraPos.value,
                rotation = rotation,
                fov = data.fov.alpha > 0f ? data.fov.value : baseFov,
            };
        }
    }
}
