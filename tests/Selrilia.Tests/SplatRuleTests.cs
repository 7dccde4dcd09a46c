using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gsplat;
using Selrilia.VR;
using UnityEngine;
using Xunit;

/// <summary>The rules that the splat jobs rest on: the .rad tree and the rig's sizes.</summary>
public class SplatRuleTests
{
	[Fact]
	public async System.Threading.Tasks.Task RadFromTheToolIsATreeOverTheSourceSplats()
	{
		string dir = HostRun.TempDir();
		string rad = SplatJobTests.BuildLod(SplatFiles.Ply(Path.Combine(dir, "a.ply"), 100), Path.Combine(dir, "a-lod.rad"));
		using SelriliaRad.File file = SelriliaRad.Open(rad, 3, SourceCoordinates.Rub);
		await file.StartDecoding();
		Assert.False(file.Failed, file.Error);
		Assert.True(file.HasLod);
		Assert.Equal(file.Count, file.Decoded);
		Assert.Equal(9, file.ShStride);
		int n = file.Count;
		int[] counts = Ints(file.ChildCounts, n), starts = Ints(file.ChildStarts, n);
		float[] pos = Floats(file.Positions, n * 3);

		// Breadth first from the root, every node is reached once, and each parent lies within its
		// children's extent.
		var seen = new bool[n];
		var queue = new Queue<int>(new[] { 0 });
		var leaves = new List<int>();
		while (queue.Count > 0)
		{
			int node = queue.Dequeue();
			Assert.False(seen[node]);
			seen[node] = true;
			if (counts[node] == 0) leaves.Add(node);
			var xs = new List<float>();
			for (int c = 0; c < counts[node]; c++) { queue.Enqueue(starts[node] + c); xs.Add(pos[(starts[node] + c) * 3]); }
			if (xs.Count > 0) Assert.InRange(pos[node * 3], xs.Min() - 1e-4f, xs.Max() + 1e-4f);
		}
		Assert.All(seen, Assert.True);
		// The leaves are the 100 splats, turned into the engine's frame: z was -x in the file.
		Assert.Equal(100, leaves.Count);
		Assert.Equal(9.9f, leaves.Max(l => pos[l * 3]), 4);
		Assert.All(leaves, l => Assert.Equal(pos[l * 3], pos[l * 3 + 2], 4));

		using SelriliaRad.File bare = SelriliaRad.Open(rad, 0, SourceCoordinates.Rub);
		await bare.StartDecoding();
		Assert.Equal(0, bare.ShStride);
		Assert.Equal(IntPtr.Zero, bare.SHs);

		byte[] bytes = File.ReadAllBytes(rad);
		File.WriteAllBytes(rad, bytes[..(bytes.Length - 100)]);
		using SelriliaRad.File cut = SelriliaRad.Open(rad, 3, SourceCoordinates.Rub);
		await cut.StartDecoding();
		Assert.True(cut.Failed);
		Assert.True(cut.Decoded < cut.Count);
		Assert.NotEmpty(cut.Error);
	}

	static int[] Ints(IntPtr p, int n) { var a = new int[n]; Marshal.Copy(p, a, 0, n); return a; }
	static float[] Floats(IntPtr p, int n) { var a = new float[n]; Marshal.Copy(p, a, 0, n); return a; }

	[Theory]
	[InlineData(SelriliaStereoCameraRig.StereoResolutionPreset.Quest3Max_4096x2048, 2048, 2048, 4096, 2192)]
	[InlineData(SelriliaStereoCameraRig.StereoResolutionPreset.Quest3FullHeight_4096x2208, 2048, 2208, 4096, 2368)]
	[InlineData(SelriliaStereoCameraRig.StereoResolutionPreset.HD_1920x1080, 960, 1080, 1920, 1152)]
	public void RigTargetsFollowThePresetAndTheFoveation(SelriliaStereoCameraRig.StereoResolutionPreset preset, int eyeW, int eyeH, int sbsW, int sbsH)
	{
		var go = new GameObject("rig");
		go.AddComponent<Camera>();
		var rig = go.AddComponent<SelriliaStereoCameraRig>();
		rig.resolutionPreset = preset;
		rig.ApplyResolutionPreset();
		rig.SetFoveated(false);
		Assert.Equal((eyeW, eyeH), (rig.leftEyeRT.width, rig.leftEyeRT.height));
		Assert.Equal((sbsW, sbsH), (rig.stereoTargetTexture.width, rig.stereoTargetTexture.height));
		rig.SetFoveated(true);
		Assert.Equal((1152, Mathf.RoundToInt(1152f * eyeH / eyeW)), (rig.rightEyeRT.width, rig.rightEyeRT.height));
		Assert.Equal(1600, rig.leftInnerRT.width);
		UnityEngine.Object.DestroyImmediate(go);
	}
}
