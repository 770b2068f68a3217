/*
 * Decompresses gzip data held in memory to disk. Untgz unpacks a gzipped tar archive into the
 * folder strPath, and Ungz writes the decompressed bytes to the single file strPath. Both return
 * true on success and turn any exception into an assert and a false result.
 */
using System;
using System.IO;
using System.IO.Compression;

using tar_cs;

public class Tgz
{
	static int WRITE_BUFFER_SIZE = 4096;

	public static bool Untgz(byte[] aBIn, string strPath)
	{
		try
		{
			using (GZipStream stream = new GZipStream(new MemoryStream(aBIn), CompressionMode.Decompress))
			{
				TarReader reader = new TarReader(stream);
				reader.ReadToEnd(strPath);
			}
			return true;
		}
		catch (Exception ex)
		{
			MDebug.Assert(false, "Untgz, {0}", ex.Message);
		}
		return false;
	}

	public static bool Ungz(byte[] aBIn, string strPath)
	{
		try
		{
			using (GZipStream stream = new GZipStream(new MemoryStream(aBIn), CompressionMode.Decompress))
			using (FileStream fileWrite = File.Create(strPath))
			{
				byte[] byteBuffer = new byte[WRITE_BUFFER_SIZE];
				while (true)
				{
					int cbWritten = stream.Read(byteBuffer, 0, byteBuffer.Length);
					// Read returns 0 at the end of the stream, which ends the copy.
					if (cbWritten <= 0)
					{
						break;
					}
					fileWrite.Write(byteBuffer, 0, cbWritten);
				}

				fileWrite.Close();
			}
			return true;
		}
		catch (Exception ex)
		{
			MDebug.Assert(false, "Ungz, {0}", ex.Message);
		}
		return false;
	}
}
