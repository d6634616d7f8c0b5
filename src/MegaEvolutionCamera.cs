using UnityEngine;
using RoR2;
namespace BlastoiseSurvivor {
// camera state provider that views from a fixed anchor, pulled in front of any world
// geometry between the center and the anchor; user look, control and HUD are off.
public sealed class MegaEvolutionCamera : MonoBehaviour, ICameraStateProvider {
    Transform anchor;    // the camera anchor
    Transform center;    // the point line of sight is checked from
    Camera lens;
    /// <summary>
    /// Until this runs, GetCameraState leaves the state unchanged. lens is null when the anchor has
    /// no Camera, and the fov is then left as it was.
    /// </summary>
    internal void Init(Transform cameraAnchor, Transform sphereCenter) {
        anchor = cameraAnchor;
        center = sphereCenter;
        lens = cameraAnchor.GetComponent<Camera>();
    }
    public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState) {
        if (!anchor) return;
        Vector3 pos = anchor.position;
        if (center) {
            // keep the camera in front of world geometry between center and anchor
            Vector3 toCam = pos - center.position;
            float dist = toCam.magnitude;
            // Skipped when the anchor sits on the center, where no direction exists.
            if (dist > 0.01f) {
                var ray = new Ray(center.position, toCam / dist);
                // World layer only, with triggers ignored. The camera stops 0.3 units short of the
                // hit along the same line.
                if (Physics.Raycast(ray, out RaycastHit hit, dist, LayerIndex.world.mask
                        , QueryTriggerInteraction.Ignore))
                    pos = hit.point - (toCam / dist) * 0.3f;
            }
        }
        cameraState.position = pos;
        cameraState.rotation = anchor.rotation;
        if (lens) cameraState.fov = lens.fieldOfView;
    }
    public bool IsUserLookAllowed(CameraRigController cameraRigController) => false;
    public bool IsUserControlAllowed(CameraRigController cameraRigController) => false;
    public bool IsHudAllowed(CameraRigController cameraRigController) => false;
}
}
