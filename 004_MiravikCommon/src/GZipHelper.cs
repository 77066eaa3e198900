/*
 * Static helpers that gzip one file into another and expand a gzip file back, using FileStream and
 * GZipStream and closing every stream in finally blocks.
 */
using System.IO;
using System.IO.Compression;
namespace Miravik.Common
{
	public class GZipHelper
	{
		public static void Compress(string srcFile,string zipFile)
		{
			FileStream sourceFile = File.Open(srcFile,FileMode.Open);
			FileStream destFile = File.Create(zipFile);
			GZipStream compStream = new GZipStream(destFile, CompressionMode.Compress);
			try
			{
				// Compress reads the whole source into a buffer sized to the file's length, so
				// memory use matches the file size.
				byte[] buffer = new byte[sourceFile.Length];
				sourceFile.Read(buffer, 0, (int)sourceFile.Length);
				compStream.Write(buffer, 0, buffer.Length);
				compStream.Flush();
			}
			finally
			{
				// The GZipStream is closed before destFile, so its trailing data is written to the
				// file first.
				compStream.Close();
				destFile.Close();
				sourceFile.Close();
			}
		}

		public static void Decompress(string zipFile, string desFile)
		{
			FileStream sourceFile = File.Open(zipFile, FileMode.Open);
			GZipStream compStream = new GZipStream(sourceFile, CompressionMode.Decompress);
			FileStream destFile = File.Create(desFile);
			try
			{
				// Decompress copies in 10 KB chunks until Read returns 0.
				byte[] buffer = new byte[10 * 1024];
				int readSize = 0;
				while ((readSize = compStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					if (readSize > 0)
						destFile.Write(buffer, 0, readSize);
				}
				destFile.Flush();
			}
			finally
			{
				destFile.Close();
				compStream.Close();
				sourceFile.Close();
			}
		}
	}
}
