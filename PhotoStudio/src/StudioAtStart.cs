/*
 * Once at startup, calls Studio.Setup, then destroys its own game object so it never runs again.
 */
using UnityEngine;

namespace PhotoStudio
{
    /// <summary>
    /// Runs at game start, sets the studio up, then removes itself.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class StudioAtStart : MonoBehaviour
    {
        private void Awake()
        {
            Studio.Setup();
            Destroy(gameObject);
        }
    }
}
