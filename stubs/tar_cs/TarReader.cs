// Stand-in for the tar-cs library's TarReader: reads a tar stream and writes its folders and files
// out under a folder, through .NET's System.Formats.Tar.
using System.IO;
using System.Formats.Tar;

namespace tar_cs
{
	public class TarReader
	{
		private Stream m_stream;

		public TarReader(Stream stream)
		{
			m_stream = stream;
		}

		/// <summary>
		/// Extracts every entry under strDestDirectory (made if missing), overwriting files there.
		/// </summary>
		public void ReadToEnd(string strDestDirectory)
		{
			Directory.CreateDirectory(strDestDirectory);
			TarFile.ExtractToDirectory(m_stream, strDestDirectory, true);
		}
	}
}
