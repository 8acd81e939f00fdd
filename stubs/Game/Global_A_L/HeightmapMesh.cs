// Stands in for the game's class HeightmapMesh: builds a grid mesh from a heightmap texture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class HeightmapMesh : MonoBehaviour
{
    public Texture2D heightmap;
    public int resolution = 32;
    public Vector3 size = new Vector3(100f, 20f, 100f);
    public Mesh _mesh;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate()
    {
        if (_mesh == null) _mesh = new Mesh { name = "HeightmapMesh" };
        int count = resolution + 1;
        Vector3[] vertices = new Vector3[count * count];
        int[] triangles = new int[resolution * resolution * 6];
        for (int z = 0; z < count; z++)
        {
            for (int x = 0; x < count; x++)
            {
                float u = (float)x / resolution;
                float v = (float)z / resolution;
                float height = heightmap != null ? heightmap.GetPixel(Mathf.RoundToInt(u * (heightmap.width - 1)), Mathf.RoundToInt(v * (heightmap.height - 1))).r : 0f;
                vertices[z * count + x] = new Vector3((u - 0.5f) * size.x, height * size.y, (v - 0.5f) * size.z);
            }
        }
        int t = 0;
        for (int z = 0; z < resolution; z++)
        {
            for (int x = 0; x < resolution; x++)
            {
                int i = z * count + x;
                triangles[t++] = i;
                triangles[t++] = i + count;
                triangles[t++] = i + 1;
                triangles[t++] = i + 1;
                triangles[t++] = i + count;
                triangles[t++] = i + count + 1;
            }
        }
        _mesh.Clear();
        _mesh.vertices = vertices;
        _mesh.triangles = triangles;
        _mesh.RecalculateNormals();
        _mesh.RecalculateBounds();
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter != null) filter.sharedMesh = _mesh;
        MeshCollider meshCollider = GetComponent<MeshCollider>();
        if (meshCollider != null) meshCollider.sharedMesh = _mesh;
    }
}
