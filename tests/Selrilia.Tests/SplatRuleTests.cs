/*
 * Builds a LOD .rad file from a generated 100-splat .ply and opens it three ways. It checks that
 * the reader converts positions into the engine frame and reports nine SH entries per splat at
 * degree 3. At degree 0 it must report no SH buffer. Once the file loses its last 100 bytes, the
 * reader must report a failed, partial decode with an error.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gsplat;
using Xunit;

/// <summary>The rules that the splat jobs rest on: the .rad reader.</summary>
public class SplatRuleTests
{
    [Fact]
    public async System.Threading.Tasks.Task RadFilesComeInTheEngineFrameWithTheirShStrideAndFailWhenCut()
    {
        string dir = HostRun.TempDir();
        string rad = SplatJobTests.BuildLod(SplatFiles.Ply(Path.Combine(dir, "a.ply"), 100), Path.Combine(dir, "a-lod.rad"));
        using SelriliaRad.File file = SelriliaRad.Open(rad, 3, SourceCoordinates.Rub);
        await file.StartDecoding();
        Assert.False(file.Failed, file.Error);
        Assert.True(file.HasLod);
        Assert.Equal(file.Count, file.Decoded);
        // Nine is the per-splat SH stride expected for the degree 3 passed to Open.
        Assert.Equal(9, file.ShStride);
        // The splats turned into the engine's frame: z was -x in the file.
        float[] pos = Floats(file.Positions, file.Count * 3);
        // The largest converted x across all splats is expected to be 9.9, within four decimal
        // places.
        Assert.Equal(9.9f, Enumerable.Range(0, file.Count).Max(i => pos[i * 3]), 4);
        Assert.All(Enumerable.Range(0, file.Count), i => Assert.Equal(pos[i * 3], pos[i * 3 + 2], 4));

        using SelriliaRad.File bare = SelriliaRad.Open(rad, 0, SourceCoordinates.Rub);
        await bare.StartDecoding();
        Assert.Equal(0, bare.ShStride);
        Assert.Equal(IntPtr.Zero, bare.SHs);

        byte[] bytes = File.ReadAllBytes(rad);
        // Truncates the same file in place. The reader must then fail, decode fewer splats than
        // Count and give a non-empty error.
        File.WriteAllBytes(rad, bytes[..(bytes.Length - 100)]);
        using SelriliaRad.File cut = SelriliaRad.Open(rad, 3, SourceCoordinates.Rub);
        await cut.StartDecoding();
        Assert.True(cut.Failed);
        Assert.True(cut.Decoded < cut.Count);
        Assert.NotEmpty(cut.Error);
    }

    /// <summary>
    /// Copies n floats out of the native buffer the reader exposes, so the test can read positions
    /// as a managed array.
    /// </summary>
    static float[] Floats(IntPtr p, int n) { var a = new float[n]; Marshal.Copy(p, a, 0, n); return a; }
}
