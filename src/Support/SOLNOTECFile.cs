using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// The file calls that the licence and debug helpers make, by folder and file name.
	/// </summary>
	public static class SOLNOTECFile
	{
		public static void EnsureDirectory(string path)
		{
			Directory.CreateDirectory(path);
		}

		/// <summary>The names, not the paths, of the files in folder that fit pattern.</summary>
		public static string[] List(string folder , string pattern)
		{
			return Directory.GetFiles(folder , pattern).Select(Path.GetFileName).ToArray();
		}

		public static bool Exists(string folder , string name)
		{
			return File.Exists(Path.Combine(folder , name));
		}

		/// <summary>Writes beside the file, then moves the new file into its place.</summary>
		public static void WriteAtomic(string folder , string name , string text)
		{
			string path = Path.Combine(folder , name);
			string temp = Path.Combine(folder , "." + name + ".tmp");

			File.WriteAllText(temp , text);

			if(File.Exists(path)) File.Replace(temp , path , null);
			else File.Move(temp , path);
		}

		public static void Delete(string folder , string name)
		{
			File.Delete(Path.Combine(folder , name));
		}
	}
}
