// Stand-in for RoR2's camera rig: follows the local user's body from its camera params (with overrides) and lets a state provider take the shot over.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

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
    }

    public struct CharacterCameraParamsData
    {
        public Vector3 idealLocalCameraPos;
        public float pivotVerticalOffset;
        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData { idealLocalCameraPos = new Vector3(0f, 0f, -10f), pivotVerticalOffset = 1.6f };
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }
        public struct CameraParamsOverrideHandle { public object target; }

        public CharacterCameraParams cameraParams;
        readonly List<(object key, CameraParamsOverrideRequest request)> overrides = new List<(object, CameraParamsOverrideRequest)>();

        void Awake() { if (!cameraParams) cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>(); }

        /// <summary>
        /// The transition duration is ignored in this stub, so an override takes effect at once,
        /// unlike RoR2, which blends the camera params in and out over that time.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var key = new object();
            overrides.Add((key, request));
            return new CameraParamsOverrideHandle { target = key };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            overrides.RemoveAll(o => o.key == handle.target);
            return default;
        }

        // The highest-priority override wins over the body's own params.
        public CharacterCameraParamsData current
        {
            get
            {
                var best = cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;
                float prio = float.MinValue;
                foreach (var o in overrides) if (o.request.priority > prio) { prio = o.request.priority; best = o.request.cameraParamsData; }
                return best;
            }
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> list = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = list.AsReadOnly();
        public LocalUser localUserViewer;
        public Camera sceneCam;
        public ICameraStateProvider overrideCam { get; private set; }
        public CameraState cameraState;

        void OnEnable() { list.Add(this); }
        void OnDisable() { list.Remove(this); }

        /// <summary>
        /// The lerp duration is ignored in this stub, so the override camera takes the shot at
        /// once, unlike RoR2, which blends between the override and the normal camera over that
        /// time.
        /// </summary>
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f) { overrideCam = newOverrideCam; }

        void LateUpdate()
        {
            var state = new CameraState { position = transform.position, rotation = transform.rotation, fov = 60f };
            var body = localUserViewer != null ? localUserViewer.cachedBody : null;
            if (body)
            {
                var ctp = body.GetComponent<CameraTargetParams>();
                var p = ctp ? ctp.current : CharacterCameraParamsData.basic;
                var aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
                state.rotation = Quaternion.LookRotation(aim.sqrMagnitude > 0f ? aim : Vector3.forward);
                state.position = body.transform.position + Vector3.up * p.pivotVerticalOffset + state.rotation * p.idealLocalCameraPos;
            }
            if (overrideCam != null) overrideCam.GetCameraState(this, ref state);
            cameraState = state;
            transform.position = state.position; transform.rotation = state.rotation;
        }
    }
}
