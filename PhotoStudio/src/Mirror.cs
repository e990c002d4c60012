/*
 * Each frame before culling, places the attached camera at Eye's mirror image across the plane
 * through Floor with normal Up, and gives it a projection whose near plane is that floor. While it
 * is off or has no Eye, it falls back to Eye's pose with default matrices. Culling is flipped only
 * for renders made while On, and the turned flag lets the post-render and disable handlers undo
 * exactly the flip this component made.
 */
using UnityEngine;

namespace PhotoStudio
{
    /// <summary>
    /// Reflects another camera across the floor.
    /// GL.invertCulling undoes the winding flip that reflecting the
    /// whole scene is supposed to cause - without it the reflection
    /// comes out see-through wherever you stand.
    /// </summary>
    internal sealed class Mirror : MonoBehaviour
    {
        public Camera Eye;                              // whose view to reflect
        public Vector3 Floor = Vector3.zero;
        public Vector3 Up = Vector3.up;
        public bool On;

        private Camera own;
        private bool turned;

        private void Awake()
        {
            own = GetComponent<Camera>();
        }

        private void OnPreCull()
        {
            if (own == null) return;

            if (!On || Eye == null)
            {
                // Resetting hands the matrices back to the transform and field of view, undoing
                // the explicit ones set below.
                own.ResetWorldToCameraMatrix();
                own.ResetProjectionMatrix();
                if (Eye != null)
                    transform.SetPositionAndRotation(Eye.transform.position, Eye.transform.rotation);
                return;
            }

            Vector3 n = Up.normalized;
            float d = -Vector3.Dot(n, Floor);

            Matrix4x4 refl = Matrix4x4.identity;
            // Reflection I - 2nnᵀ with translation -2dn: with n = (0,1,0) and Floor = (0,2,0), d =
            // -2, so a point at y = 5 maps to -5 + 4 = -1.
            refl.m00 = 1f - 2f * n.x * n.x; refl.m01 = -2f * n.x * n.y;  refl.m02 = -2f * n.x * n.z;  refl.m03 = -2f * d * n.x;
            refl.m10 = -2f * n.y * n.x;     refl.m11 = 1f - 2f * n.y * n.y; refl.m12 = -2f * n.y * n.z;  refl.m13 = -2f * d * n.y;
            refl.m20 = -2f * n.z * n.x;     refl.m21 = -2f * n.z * n.y;  refl.m22 = 1f - 2f * n.z * n.z;  refl.m23 = -2f * d * n.z;

            transform.position = refl.MultiplyPoint(Eye.transform.position);

            Vector3 fwd = Eye.transform.forward;
            Vector3 up = Eye.transform.up;
            fwd = fwd - 2f * Vector3.Dot(fwd, n) * n;
            up = up - 2f * Vector3.Dot(up, n) * n;
            transform.rotation = Quaternion.LookRotation(fwd, up);

            own.worldToCameraMatrix = Eye.worldToCameraMatrix * refl;

            // Clip out everything below the floor.
            Matrix4x4 worldToCamera = own.worldToCameraMatrix;
            // The clip point is lifted 0.004 along n, and the plane goes into camera space as
            // (normal, -dot(point, normal)) for the oblique projection.
            Vector3 camPos = worldToCamera.MultiplyPoint(Floor + n * 0.004f);
            Vector3 camNor = worldToCamera.MultiplyVector(n).normalized;
            own.projectionMatrix = Eye.CalculateObliqueMatrix(
                new Vector4(camNor.x, camNor.y, camNor.z, -Vector3.Dot(camPos, camNor)));
        }

        private void OnPreRender()
        {
            if (!On) return;
            turned = true;
            GL.invertCulling = true;
        }

        private void OnPostRender()
        {
            if (!turned) return;
            turned = false;
            GL.invertCulling = false;
        }

        private void OnDisable()
        {
            if (turned)
            {
                turned = false;
                GL.invertCulling = false;
            }
        }
    }
}
