using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace JALVOTRO.M3D
{
    /// <summary>
    /// Flat vertex arrays where index i of positions, normals and texture coordinates is one
    /// vertex.
    /// </summary>
    public class Model3D
    {
        /// <summary>
        /// Vertex position data
        /// </summary>
        public Vector3[] Vertices { get; private set; }
        /// <summary>
        /// Vertex Normal data
        /// </summary>
        public Vector3[] Normals { get; private set; }
        /// <summary>
        /// Vertex image coord data
        /// </summary>
        public Vector2[] Textcoords { get; private set; }
        /// <summary>
        /// Indice draw data
        /// </summary>
        public int[] Indices { get; private set; }

        /// <summary>
        /// Creates the data
        /// </summary>
        /// <param name="vertices"></param>
        /// <param name="normals"></param>
        /// <param name="textcoords"></param>
        /// <param name="indices"></param>
        public Model3D(Vector3[] vertices, Vector3[] normals, Vector2[] textcoords, int[] indices)
        {
            Vertices = vertices;
            Normals = normals;
            Textcoords = textcoords;
            Indices = indices;
            ValidateData();
        }

        /// <summary>
        /// Reads model from OBJ 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Model3D ImportOBJ(string path) => OBJIO.Get(path);

        /// <summary>
        /// Validates itself
        /// </summary>
        /// <exception cref="Exception"></exception>
        private void ValidateData()
        {
            // All three arrays must be the same length, since one vertex takes one entry from
            // each.
            if (Vertices.Length != Normals.Length || Vertices.Length != Textcoords.Length)
                throw new Exception("Bad model, BAD!");
        }
    }
}
