using System.Collections.Generic;
using UnityEngine;

namespace GALMETO.Briefing
{
    /// <summary>
    /// An arched tarpaulin over a truck bed: a half-ellipse of cloth running
    /// from the rear to the front of the bed, sagging a little between the
    /// hoops, closed by a wall at the front and, down to the flap's bottom
    /// edge, at the back.
    ///
    /// The mesh is built once in Awake, with an outer and an inner surface so
    /// it reads from both sides.
    /// </summary>
    [RequireComponent(typeof(MeshFilter))]
    public class TarpCover : MonoBehaviour
    {
        [SerializeField] private float halfWidth = 1.38f; // across the bed
        [SerializeField] private float baseY = 2.7f;      // height of the arch's foot
        [SerializeField] private float height = 1.05f;    // arch rise above the foot
        [SerializeField] private float zBack = -3.25f;    // rear end of the cover
        [SerializeField] private float zFront = 1f;        // front of the bed
        [SerializeField] private int arcSegments = 14;    // around the arch
        [SerializeField] private int lengthSegments = 6;  // front to rear along the bed
        [Tooltip("Sag between the hoops, in metres.")]
        [SerializeField] private float sag = 0.05f;
        [Tooltip("Height (local y) of the bottom edge of the rear flap; at or above the arch top, no flap.")]
        [SerializeField] private float flapBottom = 2.97f;

        private void Awake()
        {
            var mesh = new Mesh { name = "Tarp" };
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            // Outer surface first, then the inner one with flipped normals and
            // winding. Each is a grid of half-ellipse rings along the bed; the
            // rings between the hoops are drawn in by the sag.
            for (int side = 0; side < 2; side++)
            {
                int start = vertices.Count;
                float sign = side == 0 ? 1f : -1f;
                for (int band = 0; band <= lengthSegments; band++)
                {
                    float lengthT = (float)band / lengthSegments;
                    float z = Mathf.Lerp(zBack, zFront, lengthT);
                    // 0 at even bands and 1 at odd ones: even bands are the hoops, odd bands sag
                    // fully between them.
                    float slack = Mathf.Abs(Mathf.Sin(lengthT * lengthSegments * Mathf.PI * 0.5f));
                    for (int ring = 0; ring <= arcSegments; ring++)
                    {
                        float t = (float)ring / arcSegments;
                        float theta = t * Mathf.PI;
                        Vector3 hoop = new Vector3(Mathf.Cos(theta), Mathf.Sin(theta), 0f);
                        // Droop scales with height on the arch, so the feet at the bed edges stay
                        // fixed.
                        float droop = sag * slack * hoop.y; // fabric between the hoops, not round them
                        vertices.Add(new Vector3(hoop.x * (halfWidth - droop), baseY + hoop.y * (height - droop), z));
                        // These are ellipse-gradient normals, (x/a, y/b) normalized; the inner
                        // side uses their negation.
                        normals.Add(new Vector3(hoop.x / halfWidth, hoop.y / height, 0f).normalized * sign);
                        // The texture repeats three times around the arch and twice along the bed.
                        uvs.Add(new Vector2(t * 3f, lengthT * 2f));
                    }
                }

                // Each band ring has arcSegments + 1 vertices, because the ends of the arch are
                // not shared.
                int ringSize = arcSegments + 1;
                for (int band = 0; band < lengthSegments; band++)
                {
                    for (int ring = 0; ring < arcSegments; ring++)
                    {
                        int a = start + band * ringSize + ring;
                        int b = a + 1;
                        int c = a + ringSize;
                        int d = c + 1;
                        // The inner surface reverses the winding so it faces inward along with its
                        // flipped normals.
                        if (side == 0)
                        {
                            triangles.Add(a);
                            triangles.Add(b);
                            triangles.Add(c);
                            triangles.Add(b);
                            triangles.Add(d);
                            triangles.Add(c);
                        }
                        else
                        {
                            triangles.Add(a);
                            triangles.Add(c);
                            triangles.Add(b);
                            triangles.Add(b);
                            triangles.Add(c);
                            triangles.Add(d);
                        }
                    }
                }
            }

            // The front is closed down to the arch's foot; the rear only down
            // to the flap's bottom edge, and not at all when the flap is at or
            // above the arch top.
            Cap(vertices, normals, uvs, triangles, zFront, Vector3.forward, baseY);
            // With 0.01 m of slack, a flap at the arch top adds no rear cap at all.
            if (flapBottom < baseY + height - 0.01f)
            {
                Cap(vertices, normals, uvs, triangles, zBack, Vector3.back,
                    Mathf.Max(baseY, flapBottom));
            }

            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        // A flat, two-sided fan from a point at "bottom" on the centre line to
        // the part of the arch above that height.
        private void Cap(List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs,
            List<int> tris, float z, Vector3 outward, float bottom)
        {
            // The arch angle at which its height reaches bottom; the fan covers only the arc above
            // it, from start to pi - start.
            float start = Mathf.Asin(Mathf.Clamp01((bottom - baseY) / height));
            for (int side = 0; side < 2; side++)
            {
                Vector3 n = side == 0 ? outward : -outward;
                // The winding is flipped for the inner face and for the rear cap, whose outward is
                // -z, so each face winds toward its normal.
                bool flip = (side == 1) ^ (outward.z < 0f); // wind each face toward its normal
                int fan = verts.Count;
                verts.Add(new Vector3(0f, bottom, z));
                normals.Add(n);
                uvs.Add(new Vector2(0.5f, 0f));
                for (int seg = 0; seg <= arcSegments; seg++)
                {
                    float theta = Mathf.Lerp(start, Mathf.PI - start, (float)seg / arcSegments);
                    // Cap edge points lie on the unsagged ellipse; since z is an end ring, which
                    // is a hoop band, its edge meets the cloth.
                    verts.Add(new Vector3(Mathf.Cos(theta) * halfWidth, baseY + Mathf.Sin(theta) * height, z));
                    normals.Add(n);
                    uvs.Add(new Vector2(Mathf.Cos(theta) * 0.5f + 0.5f, Mathf.Sin(theta)));
                }
                for (int seg = 0; seg < arcSegments; seg++)
                {
                    if (!flip)
                    {
                        tris.Add(fan);
                        tris.Add(fan + seg + 1);
                        tris.Add(fan + seg + 2);
                    }
                    else
                    {
                        tris.Add(fan);
                        tris.Add(fan + seg + 2);
                        tris.Add(fan + seg + 1);
                    }
                }
            }
        }
    }
}
