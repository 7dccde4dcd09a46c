namespace Selrilia.VR
{
    /// <summary>
    /// Cross-script flags shared between components so they do not need UI references.
    /// </summary>
    public static class SelriliaQuestScene
    {
        /// <summary>True once the UI is shown.</summary>
        public static bool Shown { get; internal set; }

        // Player preference for depth occlusion. Persists across launches.
        private const string OcclusionKey = "Selrilia_Occlusion";

        /// <summary>False when the device lacks depth occlusion support. Defaults true until
        /// the device has actually been probed.</summary>
        public static bool OcclusionSupported { get; internal set; } = true;

        public static bool OcclusionEnabled
        {
            // With no saved value this defaults to 1, so occlusion starts on. Any nonzero value
            // counts as on. It does not consult OcclusionSupported.
            get { return UnityEngine.PlayerPrefs.GetInt(OcclusionKey, 1) != 0; }
            // Save writes the value to disk at once rather than waiting for a normal quit.
            set { UnityEngine.PlayerPrefs.SetInt(OcclusionKey, value ? 1 : 0); UnityEngine.PlayerPrefs.Save(); }
        }
    }
}
