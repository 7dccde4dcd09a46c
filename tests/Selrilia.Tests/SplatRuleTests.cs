using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gsplat;
using Selrilia.VR;
using UnityEngine;
using Xunit;

/// <summary>The rules that the splat jobs rest on: the file readers, the .rad tree and the rig's sizes.</summary>
public class SplatRuleTests
{
	static void Near(float expected, float actual) => Assert.InRange(actual, expected - 1e-4f, expected + 1e-4f);

	[Fact]
	public void PlyIsReadIntoTheEngineFrameAndPrunedBelowTheOpacityFloor()
	{
		string ply = SplatFiles.Ply(Path.Combine(HostRun.TempDir(), "a.ply"), 20);
		var rub = ScriptableObject.CreateInstance<GsplatAssetUncompressed>();
		rub.LoadFromPly(ply, null, SourceCoordinates.Rub, 0.02f);
		// Opacity logits -5 and -4 fall under 2 %: splats 0, 1, 10 and 11 are dropped.
		Assert.Equal(16u, rub.SplatCount);
		Assert.True(rub.Positions[0] == new Vector3(0.2f, 0.4f, 0.2f));
		Near(0.5f + 0.2820948f, rub.Colors[0].x);
		Near(1f / (1f + (float)Math.Exp(3f)), rub.Colors[0].w);
		Near((float)Math.Exp(-3f), rub.Scales[0].x);
		Assert.Equal(new Vector4(0f, 0f, 0f, 1f), rub.Rotations[0]);
		Assert.Equal(1, rub.SHBands);
		// Coefficient 0 of r, g and b: f_rest_0, f_rest_3 and f_rest_6.
		Assert.Equal(new[] { 0f, 0.03f, 0.06f }, rub.SHs[..3].Select(v => MathF.Round(v, 4)));
		Assert.True(rub.Bounds.min == new Vector3(0.2f, 0.4f, 0.2f));

		var rdf = ScriptableObject.CreateInstance<GsplatAssetSpark>();
		rdf.MinImportance = GsplatAsset.SplatImportance(4f, -3f, -2f, -0.1f);
		rdf.LoadFromPly(ply, null, SourceCoordinates.Rdf, 0f);
		// Only splat 19 reaches that importance: the highest opacity with the largest last scale.
		Assert.True(rdf.Positions.Single() == new Vector3(1.9f, -3.8f, -1.9f));

		File.WriteAllText(ply, "ply\nformat ascii 1.0\nelement vertex 1\nproperty float x\nend_header\n0\n");
		Assert.Throws<InvalidDataException>(() => rub.LoadFromPly(ply, null, SourceCoordinates.Rub, 0f));
	}

	[Theory]
	[InlineData(2)]
	[InlineData(3)]
	public void SpzIsDecodedWithBothRotationEncodings(int version)
	{
		string spz = SplatFiles.Spz(Path.Combine(HostRun.TempDir(), "a.spz"), 8, version);
		var asset = ScriptableObject.CreateInstance<GsplatAssetSpz>();
		asset.LoadFromSpz(spz, SourceCoordinates.Ruf);
		Assert.Equal(8u, asset.SplatCount);
		Assert.True(asset.Positions[7] == new Vector3(1.75f, 0f, -1.75f));
		Near(7f / 255f, asset.Colors[7].w);
		Near(0.5f + 0.2820948f * (128f / 255f - 0.5f) / 0.15f, asset.Colors[7].x);
		Near((float)Math.Exp(-1f), asset.Scales[7].z);
		Assert.InRange(asset.Rotations[7].x, 0.70f, 0.712f);
		Assert.InRange(asset.Rotations[7].w, 0.70f, 0.712f);
		Assert.Equal(0.5f, asset.SHs[26]);

		// A rotation keeps its component on a mirrored axis and turns the other two around.
		asset.LoadFromSpz(spz, SourceCoordinates.Luf);
		Assert.Equal(-1.75f, asset.Positions[7].x);
		Assert.InRange(asset.Rotations[7].x, 0.70f, 0.712f);
		asset.LoadFromSpz(spz, SourceCoordinates.Rdf);
		Assert.InRange(asset.Rotations[7].x, -0.712f, -0.70f);

		byte[] bytes = File.ReadAllBytes(spz);
		File.WriteAllBytes(spz, bytes[..(bytes.Length / 2)]);
		Assert.ThrowsAny<Exception>(() => asset.LoadFromSpz(spz, SourceCoordinates.Ruf));
	}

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
