/*
 * Holds per-body Mega state: the Mega flags, a server-side scale on incoming damage, and a camera
 * override that pulls the view back and raises the pivot while IsMega is set. ApplyMegaCamera
 * clears any earlier override before adding its own, and OnDestroy removes it. IsMegaForm lets
 * other code test a body object without fetching the component itself.
 */
using UnityEngine;
using RoR2;
namespace BlastoiseSurvivor {
public sealed class BlastoiseForm : MonoBehaviour, IOnIncomingDamageServerReceiver {
    public bool IsMega;
    public bool MegaUsed;
    public float DamageTakenMultiplier = 1f;
    // camera pull-back while Mega; changes apply on the next Mega camera apply
    internal static float CameraDistanceFactor = 1.5f;
    internal static float CameraPivotRise = 1f;
    CameraTargetParams.CameraParamsOverrideHandle cameraHandle;
    internal void ApplyMegaCamera() {
        var targetParams = GetComponent<CameraTargetParams>();
        if (!targetParams || !IsMega) return;
        RemoveMegaCamera();                    // never stack, whatever the call count
        var baseParams = targetParams.cameraParams ? targetParams.cameraParams.data : CharacterCameraParamsData.basic;
        var data = new CharacterCameraParamsData();
        // Scales the current camera offset and raises the pivot. For example, a base position of
        // (0,0,-10) with factor 1.5 gives (0,0,-15), and a pivot offset of 1 becomes 2.
        Vector3 dolly = baseParams.idealLocalCameraPos.value * CameraDistanceFactor;
        float rise = baseParams.pivotVerticalOffset.value + CameraPivotRise;
        data.idealLocalCameraPos = dolly;
        data.pivotVerticalOffset = rise;
        cameraHandle = targetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest {
            cameraParamsData = data,
            priority = 1f
        }, 0.6f);
        Plugin.Log.LogInfo($"MEGA_CAMERA base pos={baseParams.idealLocalCameraPos.value} pivot={baseParams.pivotVerticalOffset.value:0.##} -> pos={dolly} pivot={rise:0.##} (x{CameraDistanceFactor}, +{CameraPivotRise})");
    }
    internal void RemoveMegaCamera() {
        var targetParams = GetComponent<CameraTargetParams>();
        if (targetParams && cameraHandle.isValid) targetParams.RemoveParamsOverride(cameraHandle, 0.3f);
        // Resetting the handle makes it invalid, so a later call skips the removal instead of
        // removing the same override twice.
        cameraHandle = default(CameraTargetParams.CameraParamsOverrideHandle);
    }
    void OnDestroy() => RemoveMegaCamera();
    public void OnIncomingDamageServer(DamageInfo damageInfo) {
        // Exactly 1 leaves the damage untouched; 0.5 would halve each hit on the server.
        if (DamageTakenMultiplier != 1f) damageInfo.damage *= DamageTakenMultiplier;
    }
    internal static bool IsMegaForm(GameObject body) {
        var form = body ? body.GetComponent<BlastoiseForm>() : null;
        return form && form.IsMega;
    }
}
}
