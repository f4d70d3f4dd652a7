using System.IO;
using System.Reflection;

namespace JALVOTRO.Utility
{
	public static class AssemblyLoading
	{
		/// <summary>
		/// The bytes of a resource embedded in this assembly, by its full name
		/// (JALVOTRO.Engine.Assets.&lt;file&gt;).
		/// </summary>
		public static byte[] LoadFile(string name)
		{
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
			using (MemoryStream memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				return memory.ToArray();
			}
		}
	}
}
