/*
 * Renders a parachute as one dynamic mesh with two submeshes: a 97×19 canopy grid with a reversed
 * back copy, and 24 suspension lines drawn as square tubes. The ejected cover and two packing
 * bands are separate objects. The constructor builds the index buffers once. Each Draw blends the
 * previous and current physics points by alpha and upsamples 48-point rings into the grid. It
 * builds line tubes whose radius follows on-screen pixel size, animates the cover and bands, and
 * projects them onto the ground. The mesh is re-uploaded only when some vertex changed. Freeze
 * draws the final state and hides the loose pieces; Dispose destroys everything created.
 */
using System;
using UnityEngine;

namespace physicschute
{
    internal sealed class CanopyView : IDisposable
    {
        /// <summary>
        /// Vertex layout: grid vertices 0..1842 (19 rows of 97), then 24 lines × 9 rings × 4 sides
        /// = 864 tube vertices up to Front = 2707, then a 1843-vertex back copy of the grid.
        /// </summary>
        const int W = 96, H = 18, Row = W + 1, Surface = Row * (H + 1),
            Points = 9,
            Sides = 4, Front = Surface + 24 * Points * Sides;
        bool uploadedOnce;
        readonly Mesh mesh;
        readonly MeshRenderer viewRenderer;
        readonly Material[] flightMaterials, bagMaterials;
        /// <summary>
        /// Shared by all views and created lazily by PrepareMaterials the first time a view is
        /// built.
        /// </summary>
        static Material fabric, packet, line, hardware;

        static Shader SurfaceShader()
        {
            Shader s = Shader.Find("KSP/Diffuse");
            if (!s) s = Shader.Find("Standard");
            if (!s) s = Shader.Find("Legacy Shaders/Diffuse");
            // Tries each shader name in turn and throws when none of them is found.
            if (!s) throw new InvalidOperationException("No supported shader");
            return s;
        }

        static Material Detail(Shader shader, string label, Color color)
        {
            return new Material(shader) { name = label, color = color };
        }

        static void PrepareMaterials()
        {
            Shader shader = SurfaceShader();
            if (!fabric)
            {
                var file = GameDatabase.Instance.GetTexture("physicschute/Textures/fabric", false);
                // Only an exactly 4096×4096 texture is accepted; anything else throws before the
                // material is made.
                if (!file || file.width != 4096 || file.height != 4096)
                    throw new InvalidOperationException("4K fabric atlas not loaded");
                fabric = new Material(shader) { name = "physicschute ripstop nylon 4K", mainTexture = file };
                file.anisoLevel = 6;
            }
            if (!packet) packet = Detail(shader, "physicschute compression bag",
                new Color(.46f, .27f, .14f, 1));
            if (!line) line = Detail(shader, "physicschute woven suspension lines",
                new Color(.49f, .44f, .34f, 1));
            if (!hardware) hardware = Detail(shader, "physicschute packing tape",
                new Color(.78f, .73f, .57f, 1));
        }

        static Mesh Band()
        {
            // An open ring of unit radius spanning 1.88π radians, with height 1 from -0.5 to 0.5;
            // Strap scales it to size.
            const int C = 24; const float s = 0.5f, tau = 1.88f * Mathf.PI;
            var v = new Vector3[(C + 1) * 2]; var t = new int[C * 6 * 2];
            for (int i = 0; i <= C; i++)
            {
                float th = i * tau / C;
                for (int j = 0; j < 2; j++) v[i * 2 + j] = new Vector3(
                    Mathf.Cos(th), j == 0 ? -s : s, Mathf.Sin(th));
                if (i < C) { int ti = i * 6; Quad(t, ref ti, i * 2, i * 2 + 1, i * 2 + 2, i * 2 + 3); }
            }
            { int n = t.Length / 2; for (int i = 0; i < n; i += 3) {
                t[n + i] = t[i]; t[n + i + 1] = t[i + 2]; t[n + i + 2] = t[i + 1]; } }
            var m = new Mesh { name = "physicschute temporary packing band", vertices = v, triangles = t };
            m.RecalculateNormals(); return m;
        }

        static GameObject Hardware(string label, int layer, Mesh mesh)
        {
            var o = new GameObject(label) { layer = layer };
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = hardware;
            o.SetActive(false);
            return o;
        }

        /// <summary>
        /// Writes the two triangles (a, b, c) and (c, b, d) and advances i by 6.
        /// </summary>
        static void Quad(int[] t, ref int i, int a, int b, int c, int d)
        {
            t[i++] = a; t[i++] = b; t[i++] = c; t[i++] = c; t[i++] = b; t[i++] = d;
        }

        /// <summary>
        /// Cancels the parent's scale per axis; the 1e-4 floor keeps a zero parent scale from
        /// dividing by zero.
        /// </summary>
        static Vector3 RelativeScale(Vector3 child, Vector3 parent)
        {
            return new Vector3(child.x / Mathf.Max(1e-4f, Mathf.Abs(parent.x)),
                child.y / Mathf.Max(1e-4f, Mathf.Abs(parent.y)),
                child.z / Mathf.Max(1e-4f, Mathf.Abs(parent.z)));
        }

        /// <summary>
        /// Clones every renderable mesh under the cover into an inactive root, with each piece
        /// stored relative to the part's frame. Returns null when nothing renderable is found.
        /// </summary>
        static GameObject CopyModelLid(Transform cover, Transform part, int layer)
        {
            if (!cover || cover == part) return null;
            var renderers = cover.GetComponentsInChildren<MeshRenderer>(true);
            GameObject root = null;
            var block = new MaterialPropertyBlock();
            for (int i = 0; i < renderers.Length; i++)
            {
                var source = renderers[i];
                var sourceFilter = source.GetComponent<MeshFilter>();
                if (!sourceFilter || !sourceFilter.sharedMesh) continue;
                if (!root)
                {
                    root = new GameObject("physicschute cosmetic copy of mod-supplied cover") { layer = layer };
                    root.SetActive(false);
                }
                var child = new GameObject("Cover surface") { layer = layer };
                child.transform.SetParent(root.transform, false);
                // Stored in part-local units; Lid later gives the root the part's scale and
                // rotation, which maps these back to world size.
                child.transform.localPosition = part.InverseTransformPoint(source.transform.position);
                child.transform.localRotation = Quaternion.Inverse(part.rotation) * source.transform.rotation;
                child.transform.localScale = RelativeScale(source.transform.lossyScale,
                    part.lossyScale);
                child.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                var renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = source.sharedMaterials;
                // Copies the source renderer's property block so per-renderer overrides also
                // appear on the copy.
                source.GetPropertyBlock(block);
                renderer.SetPropertyBlock(block);
            }
            return root;
        }

        /// <summary>
        /// Working buffer filled in Draw; uploaded keeps the last copy sent to the mesh for change
        /// detection.
        /// </summary>
        readonly Vector3[] vertex = new Vector3[Front + Surface];
        /// <summary>
        /// Interpolated physics points; the first 480 are 10 canopy rings of 48 points each.
        /// </summary>
        readonly Vector3[] interp = new Vector3[Cloth.Count];
        readonly Vector3[] uploaded = new Vector3[Front + Surface];
        readonly Mesh bandMesh;
        readonly GameObject obj, lid;
        readonly GameObject strapA, strapB;
        readonly Vector3 lidCenter;
        readonly Transform part;
        readonly Transform sourceCover;
        /// <summary>
        /// wasPacket starts false, which matches the flight materials assigned in the constructor.
        /// </summary>
        bool wasPacket, strapsCaptured;
        Vector3 strapCenter, strapDirection, strapSide;
        float strapWidth;

        /// <summary>
        /// PrepareMaterials runs before the try, so a missing shader or texture throws before any
        /// object exists. Failures inside the try destroy the partial objects and rethrow.
        /// </summary>
        public CanopyView(Part owner, CaseView housing, Transform stockCover)
        {
            part = owner.transform;
            int layer = owner.gameObject.layer;
            PrepareMaterials();
            try
            {
                obj = new GameObject("physicschute canopy") { layer = layer };
                mesh = new Mesh { name = "physicschute fabric + suspension" };
                mesh.MarkDynamic();
                bandMesh = Band();
                strapA = Hardware("physicschute packing band #1", layer, bandMesh);
                strapB = Hardware("physicschute packing band #2", layer, bandMesh);
                if (housing != null)
                {
                    lid = housing.CopyLid();
                    // For a housing copy, the pivot is the mesh bounds centre. For a model copy it
                    // is the stock cover's position in part space.
                    if (lid) lidCenter = lid.GetComponent<MeshFilter>().sharedMesh.bounds.center;
                }
                else if (stockCover && stockCover != part)
                {
                    sourceCover = stockCover;
                    lid = CopyModelLid(stockCover, part, layer);
                    if (lid) lidCenter = part.InverseTransformPoint(stockCover.position);
                }
                obj.AddComponent<MeshFilter>().sharedMesh = mesh;
                viewRenderer = obj.AddComponent<MeshRenderer>();
                flightMaterials = new[] { fabric, line };
                bagMaterials = new[] { packet, line };
                viewRenderer.sharedMaterials = flightMaterials;
                obj.SetActive(false);
                // 96·18 cells × 6 indices × 2 faces = 20736 surface indices; 24 lines × 8 segments
                // × 4 sides × 6 = 4608 tube indices.
                const int TotalVertices = Front + Surface, Triangles = W * H * 6 * 2,
                    BodyTriangles = 24 * 8 * Sides * 6;
                var uv = new Vector2[TotalVertices]; var tris = new int[Triangles]; var bodyTris = new int[BodyTriangles];
                int at = 0;
                for (int r = 0; r <= H; r++) for (int c = 0; c <= W; c++)
                {
                    int i = r * Row + c;
                    uv[i] = new Vector2(c / (float)W, r / (float)H);
                    // Each cell joins row r to row r+1 and column c to c+1.
                    if (r < H && c < W) Quad(tris, ref at, i, i + Row, i + 1, i + Row + 1);
                }
                // Back faces point at the copy starting at Front with reversed winding, so each
                // side gets its own recalculated normals.
                DoubleFace(tris, at);
                at = 0;
                for (int si = 0; si < 24; si++) for (int ring = 0; ring <= 8; ring++)
                {
                    // Four vertices per ring and nine rings per line, placed after the grid.
                    int i0 = Surface + 4 * (si * 9 + ring);
                    if (ring < 8) for (int q = 0; q < Sides; q++)
                    {
                        int r1 = (q + 1) % Sides;
                        // Joins side q to side q+1 (wrapping to 0) between this ring and the next.
                        Quad(bodyTris, ref at, i0 + q, i0 + r1, i0 + Sides + q, i0 + Sides + r1);
                    }
                }
                // The back copy reuses the front UVs.
                Array.Copy(uv, 0, uv, Front, Surface);
                // Positions are placeholders until the first Draw fills and uploads them.
                mesh.vertices = vertex; mesh.uv = uv; mesh.subMeshCount = 2;
                mesh.SetTriangles(tris, 0); mesh.SetTriangles(bodyTris, 1);
            }
            catch { Dispose(); throw; }
        }

        static void DoubleFace(int[] tris, int at)
        {
            for (int i = 0; i < at; i += 3)
            { tris[at + i] = tris[i] + Front; tris[at + i + 1] = tris[i + 2] + Front; tris[at + i + 2] = tris[i + 1] + Front; }
        }

        /// <summary>
        /// Shows the cover copy for 1.4 s after ejection, or before it if the stock cover is
        /// already hidden, and only while Relaxed is below 0.2.
        /// </summary>
        void Lid(IChutePhysics c, Vector3 anchor, GroundPlane g, Vector3 gravity)
        {
            if (!lid) return;
            float t = c.LidElapsed; bool stockLidAlreadyOpen = sourceCover && !sourceCover.gameObject.activeInHierarchy;
            bool show = ((t >= 0f && t < 1.4f) || (t < 0f && stockLidAlreadyOpen)) && c.Relaxed < 0.20f;
            if (lid.activeSelf != show) lid.SetActive(show);
            if (!show) return; t = Mathf.Max(0f, t);
            Vector3 away = Convert3.U(c.EjectionAxis);
            // Switches the reference to forward when the ejection axis is nearly vertical, so the
            // cross product does not vanish.
            Vector3 side = Vector3.Cross(away, Mathf.Abs(away.y) > 0.88f ? Vector3.forward : Vector3.up).normalized;
            // Tumble angle t·(280 − 25t) degrees: 255° after one second.
            Quaternion srot = Quaternion.AngleAxis(t * (280f - 25f * t), side) * part.rotation;
            lid.transform.localScale = part.lossyScale;
            // Moves 2.65 per second along the ejection axis, drifts sideways quadratically, and
            // falls under gravity scaled by 0.161·t².
            Vector3 localTarget = part.TransformPoint(lidCenter)
                + away * (t * 2.65f) + side * (t * t * 0.56f) + gravity * (t * t * 0.161f);
            Vector3 target = g.Reach > 0f
                ? anchor + Convert3.U(g.RenderPoint(Convert3.V3(localTarget - anchor)))
                : localTarget;
            // Offsets by the rotated, scaled pivot so that the cover's centre lands exactly on
            // target.
            lid.transform.SetPositionAndRotation(target - srot * Vector3.Scale(lidCenter, part.lossyScale), srot);
        }

        /// <summary>
        /// A band is shown while life &lt; 1.05. Negative life is clamped to 0, so a band sits at
        /// rest until the ties release.
        /// </summary>
        static void Strap(GameObject strap, Vector3 anchor, Vector3 dir, Vector3 side, Vector3 center,
                          float radius, float life, float offset, GroundPlane g, Vector3 gravity)
        {
            if (!strap) return;
            bool show = life < 1.05f;
            if (strap.activeSelf != show) strap.SetActive(show);
            if (!show) return;
            float t = Mathf.Max(0f, life);
            Vector3 local = center + dir * offset + side * (t * (1.18f + t * 0.45f))
                + gravity * (t * t * 0.194f);
            if (g.Reach > 0f) local = Convert3.U(g.RenderPoint(Convert3.V3(local)));
            // Spins 510° per second about the side axis after first aligning the band's up with
            // dir.
            Quaternion rot = Quaternion.AngleAxis(t * 510f, side) * Quaternion.FromToRotation(Vector3.up, dir);
            strap.transform.SetPositionAndRotation(anchor + local, rot);
            // Width grows to 1.9× along x and 1.52× along z at t = 1, while thickness stays 0.025.
            strap.transform.localScale = new Vector3(radius * (1f + 0.9f * t), 0.025f, radius * (1f + 0.52f * t));
        }


        static Vector3 Mid(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Four-point cubic midpoint with weights −1/16, 9/16, 9/16, −1/16, clamped per
            // component to the box of b and c. For a=0, b=1, c=1, d=0 it gives 1.125, clamped to
            // 1.
            return Vector3.Max(Vector3.Min((b + c) * 0.5625f - (a + d) * 0.0625f, Vector3.Max(b, c)), Vector3.Min(b, c));
        }
        public void Draw(IChutePhysics c, Vector3 anchor, float alpha, GroundPlane ground,
            Contacts contacts, Vector3 gravity)
        {
            // The cover is updated even when the canopy is hidden.
            Lid(c, anchor, ground, gravity);
            if (obj.activeSelf != c.PayloadVisible) obj.SetActive(c.PayloadVisible);
            if (!c.PayloadVisible) return;

            obj.transform.position = anchor;
            bool packet = !c.TiesReleased;
            // Materials are swapped only when the tie state changes.
            if (packet != wasPacket)
            {
                viewRenderer.sharedMaterials = packet ? bagMaterials : flightMaterials;
                wasPacket = packet;
            }
            V[] prev = c.Prev, cur = c.P;
            // LerpUnclamped lets alpha above 1 extrapolate past the current step.
            for (int i = 0; i < Cloth.Count; i++)
                interp[i] = Vector3.LerpUnclamped(Convert3.U(prev[i]), Convert3.U(cur[i]), alpha);
            // One 48-point ring becomes a 96-node periodic ring. Odd
            // columns interpolate circularly.
            for (int ring = 0; ring < 10; ring++)
            {
                // Physics ring k fills grid row 2k, so 10 rings cover the even rows 0..18. Each
                // point goes to an even column, and the odd column between is a wrapped Mid.
                int src = ring * 48, dst = 2 * ring * Row; // seam column=W
                for (int col = 0; col < 48; col++)
                {
                    int di = dst + 2 * col; vertex[di] = interp[src + col];
                    vertex[di + 1] = Mid(interp[src + (col + 47) % 48], vertex[di],
                        interp[src + (col + 1) % 48], interp[src + (col + 2) % 48]);
                }
                // Column 96 duplicates column 0, so the seam closes while its UV u runs to 1.
                vertex[dst + W] = vertex[dst];
            }
            // Odd rows 1..17 blend the even rows at ±1 and ±3, clamped to the grid. Row 1 uses
            // rows 0, 0, 2 and 4.
            for (int row = 1; row < H; row += 2) for (int col = 0; col <= W; col++)
            {
                int i = row * Row + col;
                vertex[i] = Mid(vertex[Math.Max(0, row - 3) * Row + col], vertex[i - Row],
                    vertex[i + Row], vertex[Math.Min(H, row + 3) * Row + col]);
            }
            // The average of ring 5 gives the direction and centre used to place the bands.
            Vector3 bodyAverage = Vector3.zero; int ring0 = 5 * 48;
            for (int i = 0; i < 48; i++) bodyAverage += interp[ring0 + i];
            bodyAverage /= 48f;
            // Falls back to the ejection axis when the average is within 0.1 of the anchor.
            Vector3 axis = bodyAverage.sqrMagnitude > 0.01f ? bodyAverage.normalized : Convert3.U(c.EjectionAxis);
            Vector3 tangent = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            // Radius floor 0.066, enlarged by 5.5% so the bands sit outside the bag.
            float bodyRadius = Mathf.Max(0.066f, (interp[ring0] - bodyAverage).magnitude) * 1.055f;
            float life = c.TiesElapsed;
            // The band frame follows the bag while life is negative. It locks on the first frame
            // with 0 ≤ life < 1.05, so the bands fly off from where the bag was at release.
            if (!strapsCaptured && life < 1.05f)
            {
                strapCenter = bodyAverage;
                strapDirection = axis;
                strapSide = tangent;
                strapWidth = bodyRadius;
                strapsCaptured = life >= 0f;
            }
            // The two bands sit at +0.54 and −0.45 of the width along the axis and are thrown to
            // opposite sides.
            Strap(strapA, anchor, strapDirection, strapSide, strapCenter,
                  strapWidth, life, strapWidth * 0.54f, ground, gravity);
            Strap(strapB, anchor, strapDirection, -strapSide, strapCenter,
                  strapWidth * 0.96f, life, strapWidth * -0.45f, ground, gravity);
            // Line length is Radius·0.002 clamped to [0.0068, 0.018]; Radius 5 gives 0.01.
            float length = Mathf.Clamp(c.Radius * 0.0020f, 0.0068f, 0.018f),
                  aliasing = Mathf.Clamp01(c.Lines * 7f);
            // Derive the pixel size from the camera's projection, pixel height
            // and the depth along its forward axis.
            float pixelsPerRadian = 0f, zScale = 0f; Vector3 forward = Vector3.zero;
            FlightCamera flight = FlightCamera.fetch; Camera camera = flight ? flight.mainCamera : null;
            if (camera && camera.pixelHeight > 0)
            {
                // m11·pixelHeight turns 2/k into the world height of one pixel at unit depth. With
                // no usable camera the value stays 0.
                float k = Mathf.Abs(camera.projectionMatrix.m11) * camera.pixelHeight;
                if (k > 1e-5f && k < float.PositiveInfinity)
                {
                    pixelsPerRadian = 2f / k;
                    // Orthographic views have no depth falloff, so the scale stays 1 and forward
                    // stays zero.
                    if (camera.orthographic) zScale = 1f;
                    else { Transform t = camera.transform; forward = t.forward;
                        // Depth of the anchor; each anchor-relative vertex adds its own depth
                        // along forward when its radius is computed.
                        zScale = Vector3.Dot(anchor - t.position, forward); }
                }
            }
            Vector3 bodyAxis = Convert3.U(c.EjectionAxis);

            // Each line starts at its anchor and follows its Cloth.Link points. Ring 0 uses the
            // forward difference as its tangent, ring 8 the backward one, and interior rings the
            // average.
            for (int si = 0; si < 24; si++)
            {
                Vector3 baseV = Convert3.U(c.Anchor(si));
                Vector3 prev3 = baseV;
                Vector3 normal = Vector3.zero;
                for (int ring = 0; ring <= 8; ring++)
                {
                    int i0 = Surface + 4 * (si * 9 + ring);
                    Vector3 cur3 = ring == 0 ? baseV : interp[Cloth.Link(si, ring - 1)];
                    Vector3 next = ring + 1 < 9 ? interp[Cloth.Link(si, ring)] - cur3 : cur3 - prev3;
                    Vector3 local = ring == 0 ? next :
                        ring == 8 ? cur3 - prev3 : (next + cur3 - prev3) * 0.5f;
                    Vector3 spring = local.normalized;
                    if (spring.sqrMagnitude < 1e-3f) spring = bodyAxis;
                    // Projects the previous ring's normal onto the plane normal to the new
                    // tangent, which limits twist along the tube. A vanishing projection, as on
                    // ring 0, falls back to a cross product.
                    Vector3 projected = normal - spring * Vector3.Dot(normal, spring);
                    if (projected.sqrMagnitude < 1e-6f)
                        projected = Vector3.Cross(spring, Mathf.Abs(spring.y) > .91f ? Vector3.right : Vector3.up);
                    normal = projected.normalized;
                    Vector3 binormal = Vector3.Cross(spring, normal);
                    float radius = LineCoverage.Radius(length,
                        pixelsPerRadian * (zScale + Vector3.Dot(cur3, forward)), aliasing);
                    // The four vertices at ±normal and ±binormal form a square cross-section.
                    vertex[i0] = cur3 + normal * radius;
                    vertex[i0 + 1] = cur3 + binormal * radius;
                    vertex[i0 + 2] = cur3 - normal * radius;
                    vertex[i0 + 3] = cur3 - binormal * radius;
                    prev3 = cur3;
                }
            }

            // Ground projection covers the grid and the tubes. The back copy is made afterwards,
            // so it inherits the result.
            if (ground.Reach > 0f) for (int i = 0; i < Front; i++)
                vertex[i] = Convert3.U(ground.RenderPoint(Convert3.V3(vertex[i])));
            if (contacts != null) contacts.ProtectVisual(vertex, Surface, anchor);
            // Copying after the ground and contact changes keeps both faces identical.
            Array.Copy(vertex, 0, vertex, Front, Surface);

            int at = 0;
            // Scans for the first vertex that differs from the last upload. The very first Draw
            // always uploads.
            if (uploadedOnce)
                for (; at < vertex.Length; at++)
                {
                    Vector3 now = vertex[at], old = uploaded[at];
                    if (now.x != old.x || now.y != old.y || now.z != old.z) break;
                }
            // An unchanged frame skips the upload together with the normal and bounds
            // recalculation.
            if (at == vertex.Length) return;
            Array.Copy(vertex, uploaded, vertex.Length);
            uploadedOnce = true;
            mesh.vertices = vertex; mesh.RecalculateNormals(); mesh.RecalculateBounds();
        }

        public void Freeze(IChutePhysics c, Vector3 anchor, GroundPlane g, Contacts contacts, Vector3 gravity)
        {
            // Alpha 1 draws the current physics step exactly.
            Draw(c, anchor, 1f, g, contacts, gravity);
            if (lid) lid.SetActive(false);
            if (strapA) strapA.SetActive(false);
            if (strapB) strapB.SetActive(false);
        }

        public void PositionFrozen(Vector3 anchor, Quaternion rotation)
        {
            // Draw sets only position; this also applies rotation to the frozen canopy.
            obj.transform.SetPositionAndRotation(anchor, rotation);
        }

        public void Dispose()
        {
            // Each object is checked first, so this also works on a partly built view from the
            // constructor's catch. Objects are deactivated because Destroy takes effect only at
            // frame end.
            if (obj) { obj.SetActive(false); UnityEngine.Object.Destroy(obj); }
            if (mesh) UnityEngine.Object.Destroy(mesh);
            if (lid) { lid.SetActive(false); UnityEngine.Object.Destroy(lid); }
            if (strapA) { strapA.SetActive(false); UnityEngine.Object.Destroy(strapA); }
            if (strapB) { strapB.SetActive(false); UnityEngine.Object.Destroy(strapB); }
            if (bandMesh) UnityEngine.Object.Destroy(bandMesh);
        }
    }
}
