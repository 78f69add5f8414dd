using System;
using System.Collections.Generic;

namespace Moonmail2
{
    /// <summary>
    /// Solid terrain as a grid of square cells: row 0 is the bottom row (its bottom edge at
    /// BottomY) and column 0 starts at x 0. Impacts carve cells, and loose pieces fall as rubble
    /// until they land again. Every rule is single-precision arithmetic in a fixed order, so two
    /// devices and the saved-match service carve and drop rubble identically.
    /// </summary>
    public sealed class MM2LayeredTerrain
    {
        public struct Hit
        {
            public float X, Y, NormalY, Fraction;
        }

        public struct Support
        {
            public float Y;
        }

        /// <summary>Cells whose centre lies within this distance of an impact are removed.</summary>
        const float CarveRadius = 1.25f;
        /// <summary>A piece touching no bottom cell falls when its area is below this.</summary>
        const float MinFloatingArea = 1f;
        const float Gravity = 9.8f;

        // Row is in cell units, so a rock released from row r starts exactly at r.
        struct Rock
        {
            public int Column;
            public float Row, Velocity;
        }

        readonly bool[] original, solid;
        readonly List<Rock> falling = new List<Rock>();

        /// <summary>
        /// <paramref name="cells"/> is the authored board, row-major from the bottom row:
        /// cells[row * columns + column] is solid.
        /// </summary>
        public MM2LayeredTerrain(int columns, int rows, float cellSize, float bottomY, bool[] cells)
        {
            Columns = columns;
            Rows = rows;
            CellSize = cellSize;
            BottomY = bottomY;
            original = (bool[])cells.Clone();
            solid = (bool[])cells.Clone();
        }

        public int Columns { get; private set; }
        public int Rows { get; private set; }
        public float CellSize { get; private set; }
        public float BottomY { get; private set; }
        public float WorldWidth { get { return Columns * CellSize; } }
        public int FallingCount { get { return falling.Count; } }
        /// <summary>Changes with every carve, landing or import, so a mesh resyncs only then.</summary>
        public int Version { get; private set; }

        /// <summary>A cell resting in the grid; falling rubble is counted by FallingCount instead.</summary>
        public bool Occupied(int column, int row)
        {
            return column >= 0 && column < Columns && row >= 0 && row < Rows && solid[row * Columns + column];
        }

        // World y of the boundary below row k (the top of row k - 1).
        float Edge(int k) { return BottomY + k * CellSize; }

        // Out-of-range values clamp to -1 or the count so loops over them stay short.
        internal int ColumnIndex(float x)
        {
            float v = x / CellSize;
            return v < 0f ? -1 : v >= Columns ? Columns : (int)v;
        }

        internal int RowIndex(float y)
        {
            float v = (y - BottomY) / CellSize;
            return v < 0f ? -1 : v >= Rows ? Rows : (int)v;
        }

        bool Overlaps(float cx, float cy, float radius)
        {
            if (radius <= 0f) return Occupied(ColumnIndex(cx), RowIndex(cy));
            int c0 = Math.Max(0, ColumnIndex(cx - radius)), c1 = Math.Min(Columns - 1, ColumnIndex(cx + radius));
            int r0 = Math.Max(0, RowIndex(cy - radius)), r1 = Math.Min(Rows - 1, RowIndex(cy + radius));
            float rr = radius * radius;
            for (int r = r0; r <= r1; r++)
            {
                float y0 = Edge(r), y1 = Edge(r + 1);
                float dy = cy < y0 ? y0 - cy : cy > y1 ? cy - y1 : 0f;
                for (int c = c0; c <= c1; c++)
                {
                    if (!solid[r * Columns + c]) continue;
                    float x0 = c * CellSize, x1 = (c + 1) * CellSize;
                    float dx = cx < x0 ? x0 - cx : cx > x1 ? cx - x1 : 0f;
                    if (dx * dx + dy * dy < rr) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves a circle from A to B and stops at its first contact with resting cells. A circle
        /// that starts inside solid hits at fraction 0; one that starts exactly touching does not
        /// count. X and Y are the circle centre at contact, still outside the solid.
        /// </summary>
        public bool Sweep(float ax, float ay, float bx, float by, float radius, out Hit hit)
        {
            hit = new Hit { X = bx, Y = by, NormalY = 0f, Fraction = 1f };
            float dx = bx - ax, dy = by - ay;
            float length = MathF.Sqrt(dx * dx + dy * dy);
            if (Overlaps(ax, ay, radius))
            {
                hit = new Hit { X = ax, Y = ay, NormalY = ContactNormalY(ax, ay, dx, dy, length, radius), Fraction = 0f };
                return true;
            }
            // Samples a quarter cell apart, then bisection between the last clear sample and the first overlap.
            float samples = MathF.Ceiling(length / (CellSize * 0.25f));
            int count = samples >= 1f ? (samples < 65536f ? (int)samples : 65536) : 1;
            float clear = 0f;
            for (int i = 1; i <= count; i++)
            {
                float t = (float)i / count;
                if (!Overlaps(ax + dx * t, ay + dy * t, radius)) { clear = t; continue; }
                float inside = t;
                for (int k = 0; k < 20; k++)
                {
                    float mid = (clear + inside) * 0.5f;
                    if (mid <= clear || mid >= inside) break;
                    if (Overlaps(ax + dx * mid, ay + dy * mid, radius)) inside = mid; else clear = mid;
                }
                hit.Fraction = clear;
                hit.X = ax + dx * clear;
                hit.Y = ay + dy * clear;
                hit.NormalY = ContactNormalY(ax + dx * inside, ay + dy * inside, dx, dy, length, radius);
                return true;
            }
            return false;
        }

        // Sum of the unit pushes out of every overlapped cell; against the motion when the
        // centre itself is inside solid.
        float ContactNormalY(float cx, float cy, float dx, float dy, float length, float radius)
        {
            float nx = 0f, ny = 0f;
            if (radius > 0f)
            {
                int c0 = Math.Max(0, ColumnIndex(cx - radius)), c1 = Math.Min(Columns - 1, ColumnIndex(cx + radius));
                int r0 = Math.Max(0, RowIndex(cy - radius)), r1 = Math.Min(Rows - 1, RowIndex(cy + radius));
                for (int r = r0; r <= r1; r++)
                {
                    float y0 = Edge(r), y1 = Edge(r + 1);
                    float py = cy < y0 ? y0 : cy > y1 ? y1 : cy;
                    for (int c = c0; c <= c1; c++)
                    {
                        if (!solid[r * Columns + c]) continue;
                        float x0 = c * CellSize, x1 = (c + 1) * CellSize;
                        float px = cx < x0 ? x0 : cx > x1 ? x1 : cx;
                        float ex = cx - px, ey = cy - py, d = MathF.Sqrt(ex * ex + ey * ey);
                        if (d > 0f && d < radius) { nx += ex / d; ny += ey / d; }
                    }
                }
            }
            float n = MathF.Sqrt(nx * nx + ny * ny);
            if (n > 0f) return ny / n;
            return length > 0f ? -dy / length : 1f;
        }

        // True when row r is the top of solid under the footprint: some column is solid there
        // with nothing on it, and a body of that clearance fits above.
        bool IsFloor(float x, float halfWidth, float clearance, int r)
        {
            int c0 = Math.Max(0, ColumnIndex(x - halfWidth)), c1 = Math.Min(Columns - 1, ColumnIndex(x + halfWidth));
            bool surface = false;
            for (int c = c0; c <= c1; c++)
                if (solid[r * Columns + c] && !Occupied(c, r + 1)) surface = true;
            return surface && Clear(x, halfWidth, Edge(r + 1), clearance);
        }

        /// <summary>No resting cell under the footprint overlaps the band (feet, feet + clearance).</summary>
        internal bool Clear(float x, float halfWidth, float feet, float clearance)
        {
            int c0 = Math.Max(0, ColumnIndex(x - halfWidth)), c1 = Math.Min(Columns - 1, ColumnIndex(x + halfWidth));
            int r0 = Math.Max(0, RowIndex(feet) - 1), r1 = Math.Min(Rows - 1, RowIndex(feet + clearance));
            for (int r = r0; r <= r1; r++)
            {
                if (!(Edge(r + 1) > feet && Edge(r) < feet + clearance)) continue;
                for (int c = c0; c <= c1; c++)
                    if (solid[r * Columns + c]) return false;
            }
            return true;
        }

        /// <summary>Every floor top at x, bottom first, on which a body of this size fits.</summary>
        public IEnumerable<float> Floors(float x, float halfWidth, float clearance)
        {
            var floors = new List<float>();
            for (int r = 0; r < Rows; r++)
                if (IsFloor(x, halfWidth, clearance, r)) floors.Add(Edge(r + 1));
            return floors;
        }

        /// <summary>The highest floor top at or below fromY.</summary>
        public bool SupportBelow(float x, float fromY, float halfWidth, float clearance, out Support support)
        {
            support = new Support { Y = 0f };
            for (int r = Math.Min(Rows - 1, RowIndex(fromY)); r >= 0; r--)
            {
                if (Edge(r + 1) > fromY || !IsFloor(x, halfWidth, clearance, r)) continue;
                support.Y = Edge(r + 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The highest top of any resting cell under the footprint at or below limit; full when
        /// every footprint column is solid in that row.
        /// </summary>
        internal bool TopBelow(float x, float halfWidth, float limit, out float top, out bool full)
        {
            top = 0f; full = false;
            int a = ColumnIndex(x - halfWidth), b = ColumnIndex(x + halfWidth);
            int c0 = Math.Max(0, a), c1 = Math.Min(Columns - 1, b);
            for (int r = Math.Min(Rows - 1, RowIndex(limit)); r >= 0; r--)
            {
                if (Edge(r + 1) > limit) continue;
                int count = 0;
                for (int c = c0; c <= c1; c++) if (solid[r * Columns + c]) count++;
                if (count == 0) continue;
                top = Edge(r + 1);
                full = count == b - a + 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The floor a body standing at (x, y) is on: the index r * Columns + c of the leftmost cell
        /// of the contiguous surface run under its footprint, -1 when there is none.
        /// </summary>
        public int FloorId(float x, float y)
        {
            int r = (int)MathF.Round((y - BottomY) / CellSize) - 1;
            if (r < 0 || r >= Rows) return -1;
            int c = ColumnIndex(x);
            if (!Surface(c, r))
            {
                c = -1;
                int c0 = Math.Max(0, ColumnIndex(x - MM2LayeredBody.HalfWidth)), c1 = Math.Min(Columns - 1, ColumnIndex(x + MM2LayeredBody.HalfWidth));
                for (int k = c0; k <= c1 && c < 0; k++) if (Surface(k, r)) c = k;
                if (c < 0) return -1;
            }
            while (Surface(c - 1, r)) c--;
            return r * Columns + c;
        }

        bool Surface(int column, int row) { return Occupied(column, row) && !Occupied(column, row + 1); }

        /// <summary>
        /// Removes the cells of an impact crater around (X, Y) and returns how many went. Pieces
        /// left touching no bottom cell and smaller than MinFloatingArea start to fall.
        /// </summary>
        public int Carve(Hit hit)
        {
            float rr = CarveRadius * CarveRadius;
            int c0 = Math.Max(0, ColumnIndex(hit.X - CarveRadius)), c1 = Math.Min(Columns - 1, ColumnIndex(hit.X + CarveRadius));
            int r0 = Math.Max(0, RowIndex(hit.Y - CarveRadius)), r1 = Math.Min(Rows - 1, RowIndex(hit.Y + CarveRadius));
            int removed = 0;
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    int i = r * Columns + c;
                    if (!solid[i]) continue;
                    float dx = (c + 0.5f) * CellSize - hit.X, dy = BottomY + (r + 0.5f) * CellSize - hit.Y;
                    if (dx * dx + dy * dy > rr) continue;
                    solid[i] = false;
                    removed++;
                }
            if (removed > 0)
            {
                ReleaseLoose();
                Version++;
            }
            return removed;
        }

        // Flood from the bottom row; every other piece is measured and the small ones fall.
        void ReleaseLoose()
        {
            var mark = new bool[solid.Length];
            var queue = new Queue<int>();
            for (int c = 0; c < Columns; c++)
                if (solid[c]) { mark[c] = true; queue.Enqueue(c); }
            Flood(mark, queue, null);
            int smallest = (int)MathF.Ceiling(MinFloatingArea / (CellSize * CellSize));
            var piece = new List<int>();
            for (int i = 0; i < solid.Length; i++)
            {
                if (!solid[i] || mark[i]) continue;
                piece.Clear();
                mark[i] = true;
                queue.Enqueue(i);
                Flood(mark, queue, piece);
                if (piece.Count >= smallest) continue;
                foreach (int cell in piece)
                {
                    solid[cell] = false;
                    falling.Add(new Rock { Column = cell % Columns, Row = cell / Columns, Velocity = 0f });
                }
            }
            SortFalling();
        }

        void Flood(bool[] mark, Queue<int> queue, List<int> piece)
        {
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                if (piece != null) piece.Add(i);
                int c = i % Columns, r = i / Columns;
                if (c > 0) Visit(i - 1, mark, queue);
                if (c < Columns - 1) Visit(i + 1, mark, queue);
                if (r > 0) Visit(i - Columns, mark, queue);
                if (r < Rows - 1) Visit(i + Columns, mark, queue);
            }
        }

        void Visit(int i, bool[] mark, Queue<int> queue)
        {
            if (!solid[i] || mark[i]) return;
            mark[i] = true;
            queue.Enqueue(i);
        }

        // Lowest first, so a rock lands before the one above it in the same column. Insertion sort
        // keeps equal keys in their order.
        void SortFalling()
        {
            for (int i = 1; i < falling.Count; i++)
            {
                Rock rock = falling[i];
                int j = i - 1;
                while (j >= 0 && (falling[j].Row > rock.Row || falling[j].Row == rock.Row && falling[j].Column > rock.Column))
                {
                    falling[j + 1] = falling[j];
                    j--;
                }
                falling[j + 1] = rock;
            }
        }

        /// <summary>One fixed step of falling rubble: rocks land on the first resting cell below
        /// and rejoin the grid, or leave it through the bottom.</summary>
        internal void StepRubble(float dt)
        {
            if (falling.Count == 0) return;
            SortFalling();
            for (int i = 0; i < falling.Count; i++)
            {
                Rock rock = falling[i];
                float velocity = rock.Velocity - Gravity * dt;
                float row = rock.Row + velocity * dt / CellSize;
                int below = -1;
                for (int r = Math.Min(Rows - 1, (int)MathF.Floor(rock.Row)); r >= 0 && below < 0; r--)
                    if (solid[r * Columns + rock.Column]) below = r;
                if (below >= 0 && row <= below + 1)
                {
                    if (below + 1 < Rows) solid[(below + 1) * Columns + rock.Column] = true;
                    falling.RemoveAt(i--);
                    Version++;
                    continue;
                }
                if (below < 0 && row <= -1f)
                {
                    falling.RemoveAt(i--);
                    Version++;
                    continue;
                }
                rock.Row = row;
                rock.Velocity = velocity;
                falling[i] = rock;
            }
        }

        /// <summary>How many falling rocks overlap the box.</summary>
        internal int RubbleTouching(float x0, float y0, float x1, float y1)
        {
            int count = 0;
            foreach (Rock rock in falling)
            {
                float rx = rock.Column * CellSize, ry = BottomY + rock.Row * CellSize;
                if (rx < x1 && rx + CellSize > x0 && ry < y1 && ry + CellSize > y0) count++;
            }
            return count;
        }

        /// <summary>Back to the authored board with nothing falling, ready for a saved board's import.</summary>
        public void FriendPrepareOriginal()
        {
            Array.Copy(original, solid, solid.Length);
            falling.Clear();
            Version++;
        }

        /// <summary>
        /// Replaces the board with a saved one: (start, length) pairs over the index
        /// row * Columns + column, ascending and disjoint; every other cell is empty. A bad list
        /// throws before the board changes.
        /// </summary>
        public void ImportSolidRuns(int[] runs)
        {
            if (runs == null || runs.Length % 2 != 0) throw new ArgumentException("Solid runs come in (start, length) pairs.");
            int end = 0;
            for (int i = 0; i < runs.Length; i += 2)
            {
                if (runs[i] < end || runs[i + 1] < 1 || runs[i] > solid.Length - runs[i + 1])
                    throw new ArgumentException("Solid runs must ascend inside the grid.");
                end = runs[i] + runs[i + 1];
            }
            Array.Clear(solid, 0, solid.Length);
            for (int i = 0; i < runs.Length; i += 2)
                for (int k = runs[i]; k < runs[i] + runs[i + 1]; k++) solid[k] = true;
            falling.Clear();
            Version++;
        }

        /// <summary>The resting cells as ImportSolidRuns reads them.</summary>
        public int[] ExportSolidRuns()
        {
            var runs = new List<int>();
            for (int i = 0; i < solid.Length; i++)
            {
                if (!solid[i]) continue;
                int start = i;
                while (i + 1 < solid.Length && solid[i + 1]) i++;
                runs.Add(start);
                runs.Add(i - start + 1);
            }
            return runs.ToArray();
        }
    }

    /// <summary>One carrier's feet on layered terrain.</summary>
    public sealed class MM2LayeredBody
    {
        public const float HalfWidth = 0.5f;
        /// <summary>Headroom a body needs; also the height band in which units block a walk.</summary>
        public const float Clearance = 2f;
        // Highest rise a walk climbs, and the deepest drop it follows without falling.
        const float StepHeight = 0.55f;
        const float Gravity = 9.8f;

        public MM2LayeredBody(MM2LayeredSpawn spawn)
        {
            X = spawn.X;
            Y = spawn.Y;
            FloorId = spawn.FloorId;
            Grounded = true;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Velocity { get; set; }
        public int FloorId { get; private set; }
        public bool Grounded { get; private set; }
        /// <summary>Standing, but with part of the footprint over nothing.</summary>
        public bool Braced { get; private set; }
        /// <summary>Falling rocks touching the body in the latest step.</summary>
        public int RockStruck { get; private set; }
        public bool Invalid { get; private set; }
        public bool Crushed { get; private set; }

        /// <summary>
        /// Walks the feet by the signed amount along the floor and returns the signed distance
        /// moved. Walls, rises over StepHeight and the arena's edges stop it; walking off a ledge
        /// leaves the body ungrounded.
        /// </summary>
        public float Move(MM2LayeredTerrain model, float amount)
        {
            float start = X, left = amount < 0f ? -amount : amount, direction = amount < 0f ? -1f : 1f;
            float stride = model.CellSize * 0.5f;
            float min = HalfWidth, max = model.WorldWidth - HalfWidth;
            while (left > 0f && Grounded)
            {
                float d = left < stride ? left : stride;
                float nx = X + direction * d;
                if (nx < min) nx = min;
                if (nx > max) nx = max;
                if (nx == X) break;
                float top; bool full;
                if (model.TopBelow(nx, HalfWidth, Y + StepHeight, out top, out full) && top >= Y - StepHeight)
                {
                    if (!model.Clear(nx, HalfWidth, top, Clearance)) break;
                    X = nx; Y = top; Braced = !full;
                }
                else
                {
                    if (!model.Clear(nx, HalfWidth, Y, Clearance)) break;
                    X = nx; Grounded = false; Braced = false; Velocity = 0f;
                }
                left -= d;
            }
            if (Grounded) FloorId = model.FloorId(X, Y);
            return X - start;
        }

        internal void Advance(MM2LayeredTerrain model, float dt)
        {
            RockStruck = model.RubbleTouching(X - HalfWidth, Y, X + HalfWidth, Y + Clearance);
            if (!MM2Ballistics.Finite(X) || !MM2Ballistics.Finite(Y) || !MM2Ballistics.Finite(Velocity))
            {
                // An impossible state can never be played on, so it ends the unit.
                Invalid = true; Crushed = true; Grounded = false;
                return;
            }
            float top; bool full;
            if (Grounded)
            {
                // Rubble landing underfoot lifts the body; a floor carved away drops it.
                if (model.TopBelow(X, HalfWidth, Y + StepHeight, out top, out full) && top >= Y)
                {
                    if (top > Y) { Y = top; FloorId = model.FloorId(X, Y); }
                    Braced = !full;
                }
                else { Grounded = false; Braced = false; Velocity = 0f; }
            }
            if (!Grounded)
            {
                float nextY = Y + Velocity * dt - 0.5f * Gravity * dt * dt;
                if (model.TopBelow(X, HalfWidth, Y, out top, out full) && top >= nextY)
                {
                    Y = top; Velocity = 0f; Grounded = true; Braced = !full;
                    FloorId = model.FloorId(X, Y);
                }
                else { Y = nextY; Velocity -= Gravity * dt; }
            }
            // Buried: solid terrain where the body's centre is.
            if (model.Occupied(model.ColumnIndex(X), model.RowIndex(Y + MM2BodyGeometry.CenterY))) Crushed = true;
        }
    }

    /// <summary>One fixed step of rubble and bodies on layered terrain.</summary>
    public static class MM2LayeredWorld
    {
        public static void Step(MM2LayeredTerrain model, MM2LayeredBody[] bodies, bool[] alive, float dt, int teamSize)
        {
            model.StepRubble(dt);
            // Dead units stay where they fell.
            for (int i = 0; i < bodies.Length; i++)
                if (bodies[i] != null && i < alive.Length && alive[i]) bodies[i].Advance(model, dt);
        }
    }

    /// <summary>Spawns for the plain layered arenas, found from the model's floors.</summary>
    public static class MM2LayeredPresets
    {
        public static MM2LayeredSpawn[] Spawns(MM2LayeredTerrain model, int teamSize)
        {
            return Place(model, teamSize, 0.12f, 0.12f);
        }

        // Side 0 from the left edge, side 1 mirrored from the right: each slot searches outward
        // from its wanted x, one cell at a time, for the highest floor a body fits on that keeps
        // walking distance from the spawns placed before it.
        internal static MM2LayeredSpawn[] Place(MM2LayeredTerrain model, int teamSize, float edge, float spacing)
        {
            var spawns = new MM2LayeredSpawn[teamSize * 2];
            float width = model.WorldWidth, gap = 2.1f * MM2BodyGeometry.Scale;
            for (int i = 0; i < spawns.Length; i++)
            {
                int side = i / teamSize, slot = i % teamSize;
                float wanted = width * (edge + spacing * slot);
                if (side == 1) wanted = width - wanted;
                bool found = false;
                for (int k = 0; k <= model.Columns * 2 && !found; k++)
                {
                    float x = wanted + ((k & 1) == 0 ? k / 2 : -(k / 2 + 1)) * model.CellSize * (side == 0 ? 1f : -1f);
                    if (x < MM2LayeredBody.HalfWidth || x > width - MM2LayeredBody.HalfWidth) continue;
                    float y = 0f; bool any = false;
                    foreach (float floor in model.Floors(x, MM2LayeredBody.HalfWidth, MM2LayeredBody.Clearance)) { y = floor; any = true; }
                    if (!any) continue;
                    bool spaced = true;
                    for (int j = 0; j < i; j++)
                        if (Math.Abs(spawns[j].X - x) < gap && Math.Abs(spawns[j].Y - y) < MM2LayeredBody.Clearance) spaced = false;
                    if (!spaced) continue;
                    spawns[i] = new MM2LayeredSpawn { UnitId = i, Side = side, Slot = slot, FloorId = model.FloorId(x, y), X = x, Y = y };
                    found = true;
                }
                if (!found) throw new InvalidOperationException("No floor for spawn " + i);
            }
            return spawns;
        }
    }

    /// <summary>Spawns for the breakable-boulder arena: near the edges, clear of the boulder.</summary>
    public static class MM2BoulderGeometry
    {
        public static MM2LayeredSpawn[] Spawns(MM2LayeredTerrain model, int teamSize)
        {
            return MM2LayeredPresets.Place(model, teamSize, 0.08f, 0.1f);
        }
    }

    /// <summary>Diagnostic switch: lets the duel carve along a segment on request.</summary>
    public static class MM2LayeredProof
    {
        const string Flag = "--mm2-layered-proof";
        public static bool Requested { get { return MM2LaunchArgs.Has(Flag); } }
    }
}
