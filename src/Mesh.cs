/*
 * Vertex positions plus a flat array of triangle indices.
 */
using System.Numerics;

namespace FE3HAccess;
internal sealed record Mesh(Vector3[] V, int[] Tri);
