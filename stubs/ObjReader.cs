// Stand-in for ObjReader, a third-party Unity asset: reads a Wavefront .obj file (and the .mtl it
// names) into GameObjects, one for each object of the file, each with its Mesh and materials.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Converts .obj files into GameObjects; the scene holds one, which Awake makes ObjReader.use.
/// </summary>
public class ObjReader : MonoBehaviour
{
    public static ObjReader use;

    private class Part
    {
        public string mName;
        public readonly List<Vector3> mVertices = new List<Vector3>();
        public readonly Dictionary<int, int> mIndices = new Dictionary<int, int>();
        public readonly List<int> mTriangles = new List<int>();
        public readonly List<string> mMaterials = new List<string>();
    }

    void Awake()
    {
        use = this;
    }

    /// <summary>
    /// Reads the file at path. With useMtl each material of its .mtl is a copy of the standard
    /// material, or of the transparent one where d is below 1, with the Kd colour; without it each
    /// object gets one default "Standard" material. Throws for a file it can't read.
    /// </summary>
    public GameObject[] ConvertFile(string path, bool useMtl, Material standardMaterial = null, Material transparentMaterial = null)
    {
        Dictionary<string, Material> library = new Dictionary<string, Material>();
        List<Vector3> positions = new List<Vector3>();
        List<Part> parts = new List<Part> { new Part { mName = Path.GetFileNameWithoutExtension(path) } };
        string currentMaterial = "default";
        foreach (string line in File.ReadAllLines(path))
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            Part part = parts[parts.Count - 1];
            switch (words[0])
            {
                case "v":
                    positions.Add(new Vector3(Number(words[1]), Number(words[2]), Number(words[3])));
                    break;
                case "o":
                case "g":
                    parts.Add(new Part { mName = words.Length > 1 ? words[1] : part.mName });
                    break;
                case "mtllib":
                    if (useMtl)
                    {
                        ReadMaterials(Path.Combine(Path.GetDirectoryName(path), words[1]), library, standardMaterial, transparentMaterial);
                    }
                    break;
                case "usemtl":
                    currentMaterial = words[1];
                    break;
                case "f":
                    // A polygon becomes a fan of triangles around its first corner.
                    int[] corners = words.Skip(1).Select(corner => Corner(part, positions, corner)).ToArray();
                    for (int i = 1; i + 1 < corners.Length; i++)
                    {
                        part.mTriangles.AddRange(new[] { corners[0], corners[i], corners[i + 1] });
                    }
                    if (!part.mMaterials.Contains(currentMaterial))
                    {
                        part.mMaterials.Add(currentMaterial);
                    }
                    break;
            }
        }
        return parts.Where(part => part.mTriangles.Count > 0).Select(part => Build(part, useMtl, library, standardMaterial)).ToArray();
    }

    // The vertex of a corner (v, v/vt, v//vn or v/vt/vn), numbered within its object.
    private static int Corner(Part part, List<Vector3> positions, string corner)
    {
        int index = int.Parse(corner.Split('/')[0], CultureInfo.InvariantCulture) - 1;
        if (index < 0 || index >= positions.Count)
        {
            throw new Exception("Face index out of range: " + corner);
        }
        if (!part.mIndices.TryGetValue(index, out int local))
        {
            local = part.mVertices.Count;
            part.mIndices[index] = local;
            part.mVertices.Add(positions[index]);
        }
        return local;
    }

    private static GameObject Build(Part part, bool useMtl, Dictionary<string, Material> library, Material standardMaterial)
    {
        GameObject obj = new GameObject(part.mName);
        obj.AddComponent<MeshFilter>().mesh = new Mesh { name = part.mName, vertices = part.mVertices.ToArray(), triangles = part.mTriangles.ToArray() };
        Material[] materials;
        if (useMtl)
        {
            materials = part.mMaterials.Select(name => new Material(library.TryGetValue(name, out Material found) ? found : standardMaterial) { name = name }).ToArray();
        }
        else
        {
            materials = new[] { new Material(Shader.Find("Standard")) { name = "Default" } };
        }
        obj.AddComponent<MeshRenderer>().materials = materials;
        return obj;
    }

    private static void ReadMaterials(string path, Dictionary<string, Material> library, Material standardMaterial, Material transparentMaterial)
    {
        string name = null;
        Color colour = new Color(1, 1, 1, 1);
        foreach (string line in File.ReadAllLines(path).Append("newmtl"))
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            switch (words[0])
            {
                case "newmtl":
                    if (name != null)
                    {
                        library[name] = new Material(colour.a < 1 ? transparentMaterial : standardMaterial) { name = name, color = colour };
                    }
                    name = words.Length > 1 ? words[1] : null;
                    colour = new Color(1, 1, 1, 1);
                    break;
                case "Kd":
                    colour = new Color(Number(words[1]), Number(words[2]), Number(words[3]), colour.a);
                    break;
                case "d":
                    colour.a = Number(words[1]);
                    break;
            }
        }
    }

    private static float Number(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}
