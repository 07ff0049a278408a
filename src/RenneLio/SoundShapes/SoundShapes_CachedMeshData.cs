/*
 * Serializable holder pairing a Mesh reference with its vertex array and triangle index array.
 */
using System;
using UnityEngine;

namespace RenneLio.SoundShapes
{
    [Serializable]
    public class SoundShapes_CachedMeshData
    {
        public Mesh meshReference;
        public Vector3[] vertices;
        public int[] triangles;
    }
}
