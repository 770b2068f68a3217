/*
 * Packs a real folder tree with the .NET tar and gzip APIs into memory. It then checks that
 * Tgz.Untgz recreates the top-level file, the nested folder and file, and the empty folder.
 */
namespace GameTests
{
	using System.Formats.Tar;
	using System.IO;
	using System.IO.Compression;
	using Xunit;

	public class TgzTests
	{
		[Fact]
		public void UntgzWritesFoldersAndFiles()
		{
			string strRoot = Path.Combine(Path.GetTempPath(), "tgz-" + Path.GetRandomFileName());
			string strSrc = Path.Combine(strRoot, "src");
			string strDst = Path.Combine(strRoot, "out");
			Directory.CreateDirectory(Path.Combine(strSrc, "sub"));
			Directory.CreateDirectory(Path.Combine(strSrc, "empty"));
			File.WriteAllText(Path.Combine(strSrc, "top.txt"), "top file");
			File.WriteAllText(Path.Combine(strSrc, "sub", "inner.txt"), "inner file");
			try
			{
				var ms = new MemoryStream();
				// The gzip stream leaves the memory stream open and is disposed before ToArray,
				// which writes out the compressed tail. Passing false keeps entry paths relative,
				// so top.txt lands directly in out.
				using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
					TarFile.CreateFromDirectory(strSrc, gz, false);

				Assert.True(Tgz.Untgz(ms.ToArray(), strDst));

				Assert.Equal("top file", File.ReadAllText(Path.Combine(strDst, "top.txt")));
				Assert.Equal("inner file", File.ReadAllText(Path.Combine(strDst, "sub", "inner.txt")));
				Assert.True(Directory.Exists(Path.Combine(strDst, "empty")));
			}
			finally
			{
				Directory.Delete(strRoot, true);
			}
		}
	}
}
