/*
 * Loads an optional native helper library from the plugin folder and reports whether it can be
 * used. TryLoad checks the file, loads it by full path and self-tests both exports; Available
 * turns true only if every step passes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RiskOfFrames;

internal static class NativeLib
{
    private const string DllName = "rof_native";
    /// <summary>
    /// The version reported by the library must equal this exactly.
    /// </summary>
    private const uint ExpectedVersion = 1;

    [DllImport("kernel32", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string path);

    [DllImport(DllName, EntryPoint = "rof_native_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint rof_native_version();

    [DllImport(DllName, EntryPoint = "rof_native_sum", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe float rof_native_sum(float* values, nuint count);

    /// <summary>
    /// Set only at the end of a fully successful TryLoad and never reset.
    /// </summary>
    public static bool Available { get; private set; }

    /// Loads the native helper (rof_native.dll) if present and verifies it with
    /// a self-test. It is optional: if it is missing or fails the test,
    /// Available stays false. To revert: delete rof_native.dll.
    public static void TryLoad(string pluginDirectory)
    {
        try
        {
            var path = Path.Combine(pluginDirectory, DllName + ".dll");
            if (!File.Exists(path))
            {
                Plugin.Log.LogInfo("Native helpers: " + DllName + ".dll not found; using managed code paths");
                return;
            }
            // Preloading by full path lets the name-only DllImport declarations bind to this
            // module; a zero handle means failure.
            if (LoadLibraryW(path) == IntPtr.Zero)
            {
                Plugin.Log.LogWarning("Native helpers: could not load " + DllName + ".dll (error " +
                    Marshal.GetLastWin32Error() + "); using managed code paths");
                return;
            }
            var version = rof_native_version();
            unsafe
            {
                var sample = stackalloc float[3] { 1f, 2f, 3.5f };
                // 1 + 2 + 3.5 should give 6.5; an error above 1e-4 or a version other than 1 keeps
                // Available false.
                var sum = rof_native_sum(sample, 3);
                if (version != ExpectedVersion || Math.Abs(sum - 6.5f) > 1e-4f)
                {
                    Plugin.Log.LogWarning("Native helpers: " + DllName + ".dll self-test failed (version " +
                        version + ", sum " + sum + "); using managed code paths");
                    return;
                }
            }
            Available = true;
            Plugin.Log.LogInfo("Native helpers: " + DllName + ".dll v" + version + " loaded");
        }
        catch (Exception e)
        {
            // Exceptions, such as a missing export, also leave Available false.
            Plugin.Log.LogWarning("Native helpers unavailable: " + e.Message);
        }
    }
}
