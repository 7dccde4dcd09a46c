/*
 * Serializable record of the frame, camera, eye matrices and filter settings saved beside an
 * occlusion dump, with helpers that flatten Unity matrices and vectors into float arrays.
 */
using System;
using UnityEngine;

namespace Selrilia.VR
{
    // Metadata written alongside an occlusion dump. Matrices are row-major; Unity's Matrix4x4
    // indexes [row, column].
    [Serializable]
    public class SelriliaOcclusionDumpMeta
    {
        public int frame, cameraFrame;
        public double time;
        public int envWidth, envHeight, coarseSize, refinedSize;
        public int camWidth, camHeight;
        public float[] envReprojection0, envReprojection1, envZBufferParams;
        public float[] camView, camIntrinsics;
        public float camLatencyMs;
        public float[] ovrToUnity, anchorToUnity;
        public float[] eyePos0, eyePos1;
        public float[] leftView, leftProj, rightView, rightProj;
        public float bias, softness, colorSigma, spatialSigma;
        /// <summary>
        /// Defaults apply unless a caller assigns other values.
        /// </summary>
        public string refineMethod = "jbu";
        public int calibrationVersion = 2;
        // cam.png is TOP-DOWN; the .f32 planes row 0 = texture v 0 = BOTTOM.
        public string rowOrder = "raw .f32: row 0 = texture v 0 (bottom-up); cam.png: top-down";

        public static float[] Rows(Matrix4x4 m)
        {
            var a = new float[16];
            // Row-major flattening: a translation matrix puts x, y and z at indices 3, 7 and 11.
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) a[r * 4 + c] = m[r, c];
            return a;
        }
        public static float[] Vec(Vector4 v) => new[] { v.x, v.y, v.z, v.w };
        public static float[] Vec(Vector3 v) => new[] { v.x, v.y, v.z };
    }
}
