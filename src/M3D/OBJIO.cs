using Microsoft.Xna.Framework;
using STVisual.Utility;
using System;
using System.IO;
using System.Linq;

namespace JALVOTRO.M3D
{
    /// <summary>
    /// Reads OBJ model files
    /// </summary>
    public class OBJIO
    {
        /// <summary>
        /// Read vertex positions
        /// </summary>
        private GrowArray<Vector3> vertices = new(8);
        /// <summary>
        /// Read vertex normals
        /// </summary>
        private GrowArray<Vector3> normals = new(8);
        /// <summary>
        /// Read vertex image coords
        /// </summary>
        private GrowArray<Vector2> textcoords = new(8);
        /// <summary>
        /// Read faces
        /// </summary>
        private GrowArray<Face> faces = new(8);

        private OBJIO(string path)
        {
            Read(path);
        }

        /// <summary>
        /// Reads and constructs 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Model3D Get(string path)
        {
            return new OBJIO(path).Construct();
        }

        /// <summary>
        /// Collapses obj from faces to model3d
        /// </summary>
        /// <returns></returns>
        private Model3D Construct()
        {
            // Every face corner becomes its own vertex, so vertices are never shared between
            // corners.
            GrowArray<Vector3> _vertices = new(faces.Count), 
                _normals = new(faces.Count);
            GrowArray<Vector2> _textcoords = new(faces.Count);

            int[] indices = new int[faces.Count];
            for(int i = 0; i < faces.Count; i++)
            {
                // Indices simply count up 0, 1, 2, ..., so each three corners in read order make
                // one triangle.
                indices[i] = _vertices.Count;
                _vertices.Add(vertices[faces[i].v]);
                // A corner whose normal or texture index has no read entry throws here.
                _normals.Add(normals[faces[i].vn]);
                _textcoords.Add(textcoords[faces[i].vt]);
            }

            return new(_vertices.ToArray(), _normals.ToArray(), _textcoords.ToArray(), indices);
        }

        /// <summary>
        /// Read data into array
        /// </summary>
        /// <param name="path"></param>
        private void Read(string path)
        {
            string[] lines = File.ReadAllLines(path);

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i] == "") continue;

                // Split on single spaces; repeated spaces give empty parts.
                string[] parts = lines[i].Split(' ');
                // Lines with no data after the keyword are skipped.
                if (parts.Length == 1) continue;

                switch (parts[0])
                {
                    case "v":
                        GetVertex(parts);
                        break;
                    case "vt":
                        GetTextcoord(parts);
                        break;
                    case "vn":
                        GetNormal(parts);
                        break;
                    case "f":
                        // A face of more than three corners is split into a fan of triangles
                        // that share its first corner: 1 2 3, 1 3 4, and so on.
                        for (int j = 3; j < parts.Length; j++)
                        {
                            faces.Add(new(parts[1].Split('/')));
                            faces.Add(new(parts[j - 1].Split('/')));
                            faces.Add(new(parts[j].Split('/')));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// CAlculates value from expr
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static float GetFloat(string text) => EquationParser.GetFloat(text);

        /// <summary>
        /// CAlculates value from expr
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static int GetInt(string text) => EquationParser.GetInt(text);

        /// <summary>
        /// Gets vertex data in parts
        /// </summary>
        /// <param name="parts"></param>
        private void GetVertex(string[] parts)
        {
            if (parts.Length > 3)
                vertices.Add(new(GetFloat(parts[1]), GetFloat(parts[2]), GetFloat(parts[3])));
            else
                vertices.Add(Vector3.Zero);
        }

        /// <summary>
        /// Gets textcoord data in parts
        /// </summary>
        /// <param name="parts"></param>
        private void GetTextcoord(string[] parts)
        {
            if (parts.Length > 2)
                textcoords.Add(new(GetFloat(parts[1]), 1 - GetFloat(parts[2])));
            else
                textcoords.Add(Vector2.Zero);
        }

        /// <summary>
        /// Gets normal data in parts
        /// </summary>
        /// <param name="parts"></param>
        private void GetNormal(string[] parts)
        {
            if (parts.Length > 3)
                normals.Add(new(GetFloat(parts[1]), GetFloat(parts[2]), GetFloat(parts[3])));
            else
                normals.Add(Vector3.Zero);
        }

        /// <summary>
        /// Data series to indicate facing
        /// </summary>
        private struct Face
        {
            /// <summary>
            /// Zero-based indices into the read arrays.
            /// </summary>
            public int v, vt, vn;

            public Face(string[] parts)
            {
                // OBJ indices start at 1, hence the -1; with one value the same index is used for
                // all three arrays.
                if (parts.Length == 1)
                {
                    v = vt = vn = GetInt(parts[0]) - 1;
                }
                else if (parts.Length == 2) 
                {
                    // With two values, v/vt, the normal shares the position index.
                    v = vn = GetInt(parts[0]) - 1;
                    vt = GetInt(parts[1]) - 1;
                }
                else if (parts.Length > 2)
                {
                    v = GetInt(parts[0]) - 1;
                    vt = GetInt(parts[1]) - 1;
                    vn = GetInt(parts[2]) - 1;
                }
                else
                {
                    v = 0;
                    vt = 0;
                    vn = 0;
                }
            }

            public static bool Compare(Face a, Face b) => a.v == b.v && a.vt == b.vt && a.vn == b.vn;
        }
    }
}
