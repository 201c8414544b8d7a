// Stand-in for Unity's quality and on-demand rendering settings (UnityEngine.QualitySettings,
// UnityEngine.Rendering.OnDemandRendering), which can't be had here: the values the loading screen runs under.
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        private static int vSync = 1, uploadTimeSlice = 2, uploadBufferSize = 4;

        // 0 = no vsync, 1-4 = wait for that many vertical blanks.
        public static int vSyncCount { get => vSync; set => vSync = Mathf.Clamp(value, 0, 4); }
        // Milliseconds of each frame spent uploading textures and meshes loaded in the background (1-33).
        public static int asyncUploadTimeSlice { get => uploadTimeSlice; set => uploadTimeSlice = Mathf.Clamp(value, 1, 33); }
        // Size in MB of the ring buffer those uploads go through (2-2047).
        public static int asyncUploadBufferSize { get => uploadBufferSize; set => uploadBufferSize = Mathf.Clamp(value, 2, 2047); }
    }
}

namespace UnityEngine.Rendering
{
    public static partial class OnDemandRendering
    {
        private static int interval = 1;

        // Render one frame out of this many; values below 1 mean every frame.
        public static int renderFrameInterval { get => interval; set => interval = value < 1 ? 1 : value; }
        public static bool willCurrentFrameRender => Time.frameCount % interval == 0;
    }
}
