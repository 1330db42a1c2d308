/*
 * Builds a layered floor plan of the indoor level from the navigation mesh, tracks which parts the
 * player has explored, and paints those parts into a pixel buffer. BuildFromNavMesh keeps the
 * triangles inside the level bounds and rasterizes their heights into per-cell layer slots, then
 * FillSlits patches one-cell gaps. After that, Reveal is called repeatedly with the player
 * position to flood-fill nearby walkable slots and grow the revealed bounding box. Paint reads
 * that box, and IsRevealedNear answers queries from the door markers. Every array is indexed by
 * cell (z * Width + x) or by slot (cell * MaxLayers + layer), and these arrays share that layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace InteriorMinimap
{
    /// <summary>
    /// Planta do interior gerada a partir da NavMesh: cada célula guarda até quatro faixas de
    /// altura (várias por célula permitem andares sobrepostos e portas de uma folha) e, uma vez
    /// explorada, fica revelada assim que o mapa passa a ter imagem. A imagem raster cresce junto
    /// com a faixa de células exploradas, bem como faz o mapa desenhado em papel.
    /// </summary>
    internal class InteriorMap
    {
        /// <summary>
        /// Each cell holds at most this many height layers, and a fifth distinct height in a cell
        /// is dropped by AddHeight.
        /// </summary>
        public const int MaxLayers = 4;

        /// <summary>
        /// Heights closer than this (in metres) are treated as the same layer when rasterizing and
        /// when patching slits.
        /// </summary>
        private const float LayerMergeDistance = 1.2f;
        /// <summary>
        /// Largest height change between neighbouring cells that the reveal flood-fill and the edge
        /// test treat as walkable continuity.
        /// </summary>
        private const float StepHeight = 0.8f;
        /// <summary>
        /// Largest vertical distance at which a slot still counts as the player's floor, both for
        /// finding the start slot and for painting in full colour.
        /// </summary>
        private const float SameFloorTolerance = 2.5f;

        /// <summary>
        /// World position of the corner of cell (0,0); cell x spans OriginX + x*CellSize up to the
        /// next multiple.
        /// </summary>
        public float OriginX;
        public float OriginZ;
        public float CellSize;
        public int Width;
        public int Height;
        /// <summary>
        /// Layer heights, MaxLayers per cell; only the first Counts[cell] entries of a cell are
        /// meaningful.
        /// </summary>
        public float[] Heights;
        public byte[] Counts;
        public bool[] Revealed;
        /// <summary>
        /// Once true, RevMin/RevMax hold the inclusive cell bounding box of every revealed slot,
        /// and Paint only walks that box.
        /// </summary>
        public bool AnyRevealed;
        public int RevMinX;
        public int RevMinZ;
        public int RevMaxX;
        public int RevMaxZ;

        private readonly Queue<int> queue = new Queue<int>();
        /// <summary>
        /// Per-slot generation marks for the flood-fill, so visited flags need no clearing between
        /// Reveal calls.
        /// </summary>
        private int[] visitStamp;
        private int stamp;

        public float WorldWidth { get { return Width * CellSize; } }
        public float WorldHeight { get { return Height * CellSize; } }

        /// <summary>
        /// Rasteriza os triângulos da NavMesh que caem dentro dos limites do interior. Cada célula
        /// é testada em vários pontos (centro e subcélulas), de modo que triângulos estreitos não
        /// deixem buracos na planta. Retorna null quando a NavMesh ainda não cobre o interior
        /// informado.
        /// </summary>
        /// <param name="dungeonBounds">Limites do interior.</param>
        /// <param name="desiredCellSize">Tamanho desejado da célula, em metros.</param>
        /// <param name="triangleCount">Recebe a quantidade de triângulos usados.</param>
        public static InteriorMap BuildFromNavMesh(Bounds dungeonBounds, float desiredCellSize, out int triangleCount)
        {
            triangleCount = 0;
            NavMeshTriangulation triangulation = NavMesh.CalculateTriangulation();
            Vector3[] vertices = triangulation.vertices;
            int[] indices = triangulation.indices;
            if (vertices == null || indices == null || indices.Length < 3) return null;

            Bounds area = dungeonBounds;
            // Expand adds to the total size, so this widens the box by 2 m on each horizontal side
            // and 4 m above and below.
            area.Expand(new Vector3(4f, 8f, 4f)); // margem em torno dos limites do interior

            var inside = new List<int>();
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                Vector3 a = vertices[indices[i]];
                Vector3 b = vertices[indices[i + 1]];
                Vector3 c = vertices[indices[i + 2]];
                Vector3 centroid = (a + b + c) / 3f;
                // A triangle is kept or dropped as a whole by its centroid, so kept triangles may
                // reach past the expanded box, and the extent below grows to cover them.
                if (!area.Contains(centroid)) continue;
                inside.Add(i);
                minX = Mathf.Min(minX, Mathf.Min(a.x, Mathf.Min(b.x, c.x)));
                maxX = Mathf.Max(maxX, Mathf.Max(a.x, Mathf.Max(b.x, c.x)));
                minZ = Mathf.Min(minZ, Mathf.Min(a.z, Mathf.Min(b.z, c.z)));
                maxZ = Mathf.Max(maxZ, Mathf.Max(a.z, Mathf.Max(b.z, c.z)));
            }
            triangleCount = inside.Count;
            // Fewer than 10 triangles in the area means the mesh does not yet cover the level, and
            // the caller retries later.
            if (inside.Count < 10) return null;

            minX -= 2f; minZ -= 2f; maxX += 2f; maxZ += 2f;
            float width = maxX - minX, depth = maxZ - minZ;
            // Example: a 300 m span with a 0.25 m request gives 300/1024 ≈ 0.293 m cells. The ceil
            // below is then at most 1024, so Width and Height stay at or below 1025.
            float cellSize = Mathf.Max(desiredCellSize, Mathf.Max(width, depth) / 1024f); // raster no máx. 1024^2

            var map = new InteriorMap();
            map.OriginX = minX;
            map.OriginZ = minZ;
            map.CellSize = cellSize;
            map.Width = Mathf.CeilToInt(width / cellSize) + 1;
            map.Height = Mathf.CeilToInt(depth / cellSize) + 1;
            int area2d = map.Width * map.Height;
            map.Counts = new byte[area2d];
            map.Heights = new float[area2d * MaxLayers];
            map.Revealed = new bool[area2d * MaxLayers];
            map.visitStamp = new int[area2d * MaxLayers];

            foreach (int i in inside)
            {
                map.Rasterize(vertices[indices[i]], vertices[indices[i + 1]], vertices[indices[i + 2]]);
            }
            // Patching has to happen after all triangles are in, because it compares finished
            // neighbour layers.
            map.FillSlits();
            return map;
        }

        /// <summary>
        /// Sample points inside a cell, in cell units. The centre is tried first, then the four
        /// quarter-cell points, so a thin triangle that misses the centre still marks the cell.
        /// </summary>
        private static readonly Vector2[] Samples =
        {
            new Vector2(0.5f, 0.5f), new Vector2(0.25f, 0.25f), new Vector2(0.75f, 0.25f),
            new Vector2(0.25f, 0.75f), new Vector2(0.75f, 0.75f)
        };

        private void Rasterize(Vector3 a, Vector3 b, Vector3 c)
        {
            // Twice the signed area of the triangle projected on the XZ plane; it is the shared
            // denominator of the barycentric weights below.
            float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(den) < 1e-7f) return; // triângulo vertical

            // The loops only visit cells under the triangle's XZ bounding box, clamped to the
            // grid.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - OriginX) / CellSize), 0, Width - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(a.x, Mathf.Max(b.x, c.x)) - OriginX) / CellSize), 0, Width - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(a.z, Mathf.Min(b.z, c.z)) - OriginZ) / CellSize), 0, Height - 1);
            int z1 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(a.z, Mathf.Max(b.z, c.z)) - OriginZ) / CellSize), 0, Height - 1);

            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    for (int s = 0; s < Samples.Length; s++)
                    {
                        float px = OriginX + (x + Samples[s].x) * CellSize;
                        float pz = OriginZ + (z + Samples[s].y) * CellSize;
                        // u, v and w are the barycentric weights of the sample point. All of them
                        // must be non-negative, with a small slack for shared edges, for the point
                        // to lie inside the triangle.
                        float u = ((b.z - c.z) * (px - c.x) + (c.x - b.x) * (pz - c.z)) / den;
                        float v = ((c.z - a.z) * (px - c.x) + (a.x - c.x) * (pz - c.z)) / den;
                        float w = 1f - u - v;
                        if (u < -0.001f || v < -0.001f || w < -0.001f) continue;
                        // The height comes from interpolating the vertex heights at the sample.
                        // Breaking after the first hit means one triangle adds at most one height
                        // per cell.
                        AddHeight(z * Width + x, u * a.y + v * b.y + w * c.y);
                        break;
                    }
                }
            }
        }

        private void AddHeight(int cell, float y)
        {
            int o = cell * MaxLayers;
            int count = Counts[cell];
            for (int i = 0; i < count; i++)
            {
                // Example: a cell with layers 0.0 and 3.0 receiving y = 0.5 merges into the first
                // layer, which becomes 0.5, while y = 6.0 is appended as a third layer.
                if (Mathf.Abs(Heights[o + i] - y) < LayerMergeDistance)
                {
                    if (y > Heights[o + i]) Heights[o + i] = y; // fica a altura mais alta
                    return;
                }
            }
            if (count < MaxLayers)
            {
                Heights[o + count] = y;
                Counts[cell] = (byte)(count + 1);
            }
        }

        /// <summary>Índice da faixa de altura da célula mais próxima de <paramref name="y"/>, ou -1.</summary>
        private int LayerNear(int cell, float y, float tolerance)
        {
            int o = cell * MaxLayers;
            int best = -1;
            float bestDy = tolerance;
            int count = Counts[cell];
            for (int i = 0; i < count; i++)
            {
                float dy = Mathf.Abs(Heights[o + i] - y);
                if (dy > bestDy) continue;
                bestDy = dy;
                best = i;
            }
            return best;
        }

        /// <summary>
        /// Emenda as fissuras do raster: vãos estreitos podem fatiar uma região, e o flood-fill
        /// revelaria só a metade onde o jogador está. Onde duas células vizinhas opostas têm uma
        /// faixa parecida entre si que falta na célula do meio, preenche esta com a média.
        /// </summary>
        private void FillSlits()
        {
            var cells = new List<int>();
            var heights = new List<float>();
            // Border cells are skipped, so both opposite neighbours always exist.
            for (int z = 1; z < Height - 1; z++)
            {
                for (int x = 1; x < Width - 1; x++)
                {
                    int cell = z * Width + x;
                    TryFillPair(cell, cell - 1, cell + 1, cells, heights); // eixo X
                    TryFillPair(cell, cell - Width, cell + Width, cells, heights); // eixo Z
                }
            }
            // New heights are collected first and applied afterwards, so a freshly filled cell
            // cannot itself seed another fill within the same pass. Repeated entries for one cell
            // merge in AddHeight.
            for (int i = 0; i < cells.Count; i++) AddHeight(cells[i], heights[i]);
        }

        /// <summary>
        /// For each layer of n1 that the middle cell lacks within 1.2 m, this looks for a layer
        /// within 1.6 m on the far side n2. Example: n1 at 0.0, an empty middle and n2 at 0.4 queue
        /// the middle cell at 0.2.
        /// </summary>
        private void TryFillPair(int cell, int n1, int n2, List<int> cells, List<float> heights)
        {
            int count = Counts[n1];
            for (int i = 0; i < count; i++)
            {
                float y = Heights[n1 * MaxLayers + i];
                if (LayerNear(cell, y, LayerMergeDistance) >= 0) continue;
                int j = LayerNear(n2, y, 1.6f);
                if (j < 0) continue;
                cells.Add(cell);
                heights.Add((y + Heights[n2 * MaxLayers + j]) * 0.5f);
            }
        }

        public bool InRange(int x, int z)
        {
            return x >= 0 && z >= 0 && x < Width && z < Height;
        }

        /// <summary>
        /// Floor division, so positions left of or below the origin give negative indices; callers
        /// check them with InRange.
        /// </summary>
        public int CellX(float worldX) { return Mathf.FloorToInt((worldX - OriginX) / CellSize); }
        public int CellZ(float worldZ) { return Mathf.FloorToInt((worldZ - OriginZ) / CellSize); }

        /// <summary>
        /// Faixa de célula mais próxima da posição (pesquisa em raios crescentes), na altura dela.
        /// </summary>
        public bool FindSlot(Vector3 pos, out int slot)
        {
            slot = -1;
            int cx = CellX(pos.x), cz = CellZ(pos.z);
            float best = float.MaxValue;
            for (int r = 0; r <= 4; r++)
            {
                for (int dz = -r; dz <= r; dz++)
                {
                    for (int dx = -r; dx <= r; dx++)
                    {
                        // Keeps only cells on the perimeter of the current ring, because inner
                        // cells were already checked.
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r) continue;
                        int x = cx + dx, z = cz + dz;
                        if (!InRange(x, z)) continue;
                        int cell = z * Width + x;
                        int count = Counts[cell];
                        for (int l = 0; l < count; l++)
                        {
                            float dy = Mathf.Abs(Heights[cell * MaxLayers + l] - pos.y);
                            if (dy > SameFloorTolerance) continue;
                            float score = dy + r * 0.5f;
                            if (score >= best) continue;
                            best = score;
                            slot = cell * MaxLayers + l;
                        }
                    }
                }
                if (slot >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Descobre o interior ao redor da posição do jogador, preenchendo o chão vizinho por
        /// flood-fill (limitado ao raio e a degraus transponíveis).
        /// Devolve a altura do andar onde ele está para que esse andar seja destacado no desenho.
        /// </summary>
        /// <returns>True quando alguma célula nova foi descoberta.</returns>
        public bool Reveal(Vector3 pos, float radius, out float floorY)
        {
            floorY = pos.y;
            int start;
            if (!FindSlot(pos, out start)) return false;
            floorY = Heights[start];

            stamp++;
            // When the counter would reach int.MaxValue, the marks are wiped and counting restarts
            // at 1, so old marks can never equal the current stamp.
            if (stamp == int.MaxValue)
            {
                Array.Clear(visitStamp, 0, visitStamp.Length);
                stamp = 1;
            }

            bool added = false;
            float radSq = radius * radius;
            queue.Clear();
            queue.Enqueue(start);
            // The start slot is marked and revealed with no radius test; only the neighbours are
            // limited by distance.
            visitStamp[start] = stamp;

            while (queue.Count > 0)
            {
                int slot = queue.Dequeue();
                int cell = slot / MaxLayers;
                int x = cell % Width, z = cell / Width;
                // Slots that were already revealed are still expanded, so the fill goes through
                // known ground to reach new ground.
                if (!Revealed[slot])
                {
                    Revealed[slot] = true;
                    added = true;
                    if (!AnyRevealed)
                    {
                        AnyRevealed = true;
                        RevMinX = RevMaxX = x;
                        RevMinZ = RevMaxZ = z;
                    }
                    else
                    {
                        if (x < RevMinX) RevMinX = x;
                        if (x > RevMaxX) RevMaxX = x;
                        if (z < RevMinZ) RevMinZ = z;
                        if (z > RevMaxZ) RevMaxZ = z;
                    }
                }

                float h = Heights[slot];
                for (int i = 0; i < 4; i++)
                {
                    int nx = x, nz = z;
                    if (i == 0) nx++;
                    else if (i == 1) nx--;
                    else if (i == 2) nz++;
                    else nz--;
                    if (!InRange(nx, nz)) continue;

                    // The distance is horizontal only, from the centre of the neighbour cell to
                    // the player. Height is limited by the step test below and not by the radius.
                    float dxW = OriginX + (nx + 0.5f) * CellSize - pos.x;
                    float dzW = OriginZ + (nz + 0.5f) * CellSize - pos.z;
                    if (dxW * dxW + dzW * dzW > radSq) continue;

                    int ncell = nz * Width + nx;
                    // Moving to a neighbour needs a layer within StepHeight of the current slot's
                    // height. That lets stairs and ramps climb cell by cell, while it keeps the
                    // fill out of the floor above or below.
                    int layer = LayerNear(ncell, h, StepHeight);
                    if (layer < 0) continue;
                    int nslot = ncell * MaxLayers + layer;
                    if (visitStamp[nslot] == stamp) continue;
                    visitStamp[nslot] = stamp;
                    queue.Enqueue(nslot);
                }
            }
            return added;
        }

        /// <summary>
        /// Indica se há células descobertas em um raio em torno da posição, na altura dela. Usado
        /// para mostrar uma porta somente depois de explorar a área ao redor.
        /// </summary>
        public bool IsRevealedNear(Vector3 pos, float radiusMeters, float maxDy)
        {
            int cx = CellX(pos.x), cz = CellZ(pos.z);
            // The radius is turned into whole cells and scanned as a square. Example: 2.5 m with
            // 0.5 m cells gives r = 5, an 11 × 11 block.
            int r = Mathf.CeilToInt(radiusMeters / CellSize);
            for (int z = cz - r; z <= cz + r; z++)
            {
                for (int x = cx - r; x <= cx + r; x++)
                {
                    if (!InRange(x, z)) continue;
                    int cell = z * Width + x;
                    int count = Counts[cell];
                    for (int l = 0; l < count; l++)
                    {
                        int slot = cell * MaxLayers + l;
                        if (Revealed[slot] && Mathf.Abs(Heights[slot] - pos.y) <= maxDy) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A cell counts as an edge when any of its four neighbours is off the grid or has no layer
        /// within StepHeight of h, whether that neighbour is revealed or not.
        /// </summary>
        private bool IsEdge(int x, int z, float h)
        {
            for (int i = 0; i < 4; i++)
            {
                int nx = x, nz = z;
                if (i == 0) nx++;
                else if (i == 1) nx--;
                else if (i == 2) nz++;
                else nz--;
                if (!InRange(nx, nz)) return true;
                if (LayerNear(nz * Width + nx, h, StepHeight) < 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Redesenha o papel: interior na altura do jogador na cor de chão (com borda mais escura,
        /// o contorno que uma parede desenharia à mão), o resto mais apagado apenas para indicar
        /// presença. Intacto enquanto nada foi descoberto.
        /// </summary>
        public void Paint(Color32[] pixels, float floorY,
            Color32 floor, Color32 wall, Color32 otherFloor, Color32 otherWall)
        {
            if (!AnyRevealed) return;
            var transparent = new Color32(0, 0, 0, 0);
            for (int z = RevMinZ; z <= RevMaxZ; z++)
            {
                for (int x = RevMinX; x <= RevMaxX; x++)
                {
                    int cell = z * Width + x;
                    int o = cell * MaxLayers;
                    int best = -1;
                    float bestDy = float.MaxValue;
                    int count = Counts[cell];
                    // Only revealed layers compete, and the one closest to the highlighted floor
                    // height decides the colour.
                    for (int l = 0; l < count; l++)
                    {
                        if (!Revealed[o + l]) continue;
                        float dy = Mathf.Abs(Heights[o + l] - floorY);
                        if (dy >= bestDy) continue;
                        bestDy = dy;
                        best = l;
                    }
                    // A cell inside the box that has no revealed layer is cleared, so cells can be
                    // reset when the highlighted floor changes.
                    if (best < 0)
                    {
                        pixels[cell] = transparent;
                        continue;
                    }
                    bool edge = IsEdge(x, z, Heights[o + best]);
                    if (bestDy <= SameFloorTolerance)
                    {
                        pixels[cell] = edge ? wall : floor;
                    }
                    else
                    {
                        pixels[cell] = edge ? otherWall : otherFloor;
                    }
                }
            }
        }
    }

    /// <summary>Porta de ligação entre o exterior e o interior.</summary>
    internal class DoorMarker
    {
        public Vector3 Position;
        public bool IsMain;
        public bool Revealed;
    }
}
