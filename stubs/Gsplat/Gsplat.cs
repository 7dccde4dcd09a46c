// Stand-in for the Gaussian-splat renderer package (Gsplat). Loading is real: LoadFromPly reads binary
// little-endian 3DGS .ply files and LoadFromSpz reads .spz files into the asset's arrays, converted from
// the file's coordinate frame to the engine's. Drawing, sorting and compute shaders are absent (no GPU):
// the renderer component holds its asset and counts.
using System;
using UnityEngine;

namespace Gsplat
{
    /// <summary>The frame a splat was trained in: Right/Left, Up/Down, Back/Forward. The engine's is RUF.</summary>
    public enum SourceCoordinates { Unspecified, Rub, Rdf, Luf, Ruf }

    public enum CompressionMode { None, SplatV }

    /// <summary>Decoded splats: positions, linear scales, rotations (x, y, z, w), colours (r, g, b,
    /// opacity) and the higher SH coefficients, interleaved r, g, b per coefficient.</summary>
    public abstract class GsplatAsset : ScriptableObject
    {
        public Vector3[] Positions;
        public Vector3[] Scales;
        public Vector4[] Rotations;
        public Vector4[] Colors;
        public float[] SHs;
        public uint SplatCount => Positions == null ? 0u : (uint)Positions.Length;
        public int SHBands { get; internal set; }
        public Bounds Bounds { get; internal set; }
        /// <summary>Splats scoring below this (SplatImportance) are skipped by LoadFromPly; 0 keeps all.</summary>
        public float MinImportance { get; set; }
        public virtual CompressionMode Compression => CompressionMode.None;

        /// <summary>Opacity times the area of the splat's two largest axes, from the raw .ply values.</summary>
        public static float SplatImportance(float rawOpacity, float logScale0, float logScale1, float logScale2)
        {
            float smallest = Math.Min(logScale0, Math.Min(logScale1, logScale2));
            return Splats.Sigmoid(rawOpacity) * (float)Math.Exp(logScale0 + logScale1 + logScale2 - smallest);
        }

        /// <summary>Reads the file, dropping splats below the opacity threshold and below MinImportance.</summary>
        public void LoadFromPly(string path, Action<float> progress, SourceCoordinates coordinates, float opacityPrune) =>
            Splats.ReadPly(this, path, progress, coordinates, opacityPrune);
    }

    public class GsplatAssetUncompressed : GsplatAsset { }
    public class GsplatAssetSpark : GsplatAssetUncompressed { public override CompressionMode Compression => CompressionMode.SplatV; }
    public class GsplatAssetSpzUncompressed : GsplatAssetUncompressed
    {
        public void LoadFromSpz(string path, SourceCoordinates coordinates) => Splats.ReadSpz(this, path, coordinates);
    }
    public class GsplatAssetSpz : GsplatAssetSpzUncompressed { public override CompressionMode Compression => CompressionMode.SplatV; }

    public class GsplatRenderer : MonoBehaviour
    {
        public enum GsplatSortMode { Visible, Both }
        public bool GammaToLinear;
        public int SHDegree;
        public bool AsyncUpload;
        public GsplatSortMode SortMode;
        public uint SortRefreshRate = 1;
        public bool RenderBeforeUploadComplete;
        public GsplatAsset GsplatAsset;
        public uint SplatCount => GsplatAsset != null ? GsplatAsset.SplatCount : 0u;
        /// <summary>Everything uploaded is drawn: there is no culling without the GPU sorter.</summary>
        public uint RemainingCount => SplatCount;
        public bool Valid => GsplatAsset != null;
        public bool SelriliaCullEligible => false;
        /// <summary>The GPU sort's buffers; none without a GPU.</summary>
        public GsplatSorterResource SorterResource => null;
    }

    public class GsplatSorterResource
    {
        public GraphicsBuffer OrderBuffer, SelriliaCount, InputKeys;
    }

    public class GsplatSettings : ScriptableObject
    {
        public static GsplatSettings Instance { get; } = CreateInstance<GsplatSettings>();
        public bool SelriliaVisibilityCulling = true;
        public bool Valid => true;
        public ComputeShader ComputeShader => null;
    }

    public class GsplatSorter
    {
        public static GsplatSorter Instance { get; } = new GsplatSorter();
        public bool Valid => false;
        public bool SupportsCulling => false;
    }
}
