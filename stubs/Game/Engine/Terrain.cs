// Stand-in for Unity's terrain (Terrain, TerrainData, SplatPrototype): a real heightmap of 0–1
// fractions of size.y, rows along Z, sampled bilinearly for heights and normals; splat layers and
// alphamaps are kept as given.
using System;

namespace UnityEngine
{
    public class SplatPrototype
    {
        public Texture2D texture;
        public Vector2 tileSize = new Vector2(15f, 15f);
        public Vector2 tileOffset = Vector2.zero;
    }

    public class TerrainData : Object
    {
        float[,] heights = new float[33, 33];
        float[,,] alphas = new float[16, 16, 1];
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public SplatPrototype[] splatPrototypes { get; set; } = new SplatPrototype[0];
        public int baseMapResolution { get; set; } = 1024;

        public int heightmapResolution { get => heights.GetLength(0); set => heights = new float[value, value]; }
        public int alphamapResolution
        {
            get => alphas.GetLength(0);
            set => alphas = new float[value, value, Math.Max(1, splatPrototypes.Length)];
        }

        // heights[row, column]: row along Z from yBase, column along X from xBase.
        public void SetHeights(int xBase, int yBase, float[,] h)
        {
            int n = heightmapResolution;
            for (int j = 0; j < h.GetLength(0); j++)
                for (int i = 0; i < h.GetLength(1); i++)
                    if (yBase + j < n && xBase + i < n) heights[yBase + j, xBase + i] = Mathf.Clamp01(h[j, i]);
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++) r[j, i] = heights[yBase + j, xBase + i];
            return r;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            if (map.GetLength(2) != alphas.GetLength(2)) alphas = new float[alphamapResolution, alphamapResolution, map.GetLength(2)];
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int k = 0; k < map.GetLength(2); k++)
                        if (y + j < alphamapResolution && x + i < alphamapResolution) alphas[y + j, x + i, k] = map[j, i, k];
        }

        // Height in units above the terrain's base at normalised (x, z) in 0..1.
        public float GetInterpolatedHeight(float x, float y)
        {
            int n = heightmapResolution - 1;
            float fx = Mathf.Clamp01(x) * n, fy = Mathf.Clamp01(y) * n;
            int x0 = Math.Min((int)fx, n - 1), y0 = Math.Min((int)fy, n - 1);
            float tx = fx - x0, ty = fy - y0;
            float a = Mathf.Lerp(heights[y0, x0], heights[y0, x0 + 1], tx), b = Mathf.Lerp(heights[y0 + 1, x0], heights[y0 + 1, x0 + 1], tx);
            return Mathf.Lerp(a, b, ty) * size.y;
        }

        // Normal from the height slopes one heightmap cell either side.
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float d = 1f / (heightmapResolution - 1);
            float sx = (GetInterpolatedHeight(x + d, y) - GetInterpolatedHeight(x - d, y)) / (2f * d * size.x);
            float sz = (GetInterpolatedHeight(x, y + d) - GetInterpolatedHeight(x, y - d)) / (2f * d * size.z);
            return new Vector3(-sx, 1f, -sz).normalized;
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public float heightmapPixelError { get; set; } = 5f;
        public float basemapDistance { get; set; } = 1000f;

        // The last enabled terrain, as Unity picks it.
        public static Terrain activeTerrain
        {
            get
            {
                Terrain last = null;
                foreach (var t in FindObjectsOfType<Terrain>()) if (t.isActiveAndEnabled) last = t;
                return last;
            }
        }

        // World height of the ground under a world point, relative to the terrain's own base.
        public float SampleHeight(Vector3 worldPosition)
        {
            Vector3 p = worldPosition - transform.position, s = terrainData.size;
            return terrainData.GetInterpolatedHeight(p.x / s.x, p.z / s.z);
        }

        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = assignTerrain;
            return go;
        }
    }
}
