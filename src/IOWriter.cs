/*
 * Serializes journal file access per file name and converts between strings and on-disk bytes,
 * gzip-compressed when the platform supports it. Each public operation takes the global
 * fnLocksLock, fetches or creates the lock object for its file name, acquires that lock and only
 * then releases the global one. Two threads therefore never interleave work on the same file,
 * while different files proceed in parallel. WriteDiskImage truncates and rewrites a whole file,
 * ReadDiskImage decompresses names ending in ".gz", and DeleteFile drops the file's lock entry
 * along with the file.
 */
using System;
using Xamarin.InsightsCore.States;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Xamarin.InsightsCore;

namespace Xamarin.InsightsCore
{
	internal static class IOWriter
	{
		/// <summary>
		/// One lock object per file name; the map is read and changed only while fnLocksLock is
		/// held.
		/// </summary>
		private static IDictionary<String, Object> fnLocks = new Dictionary<String, Object>();
		private static readonly Object fnLocksLock = new Object();

		/// <summary>
		/// Must be called with fnLocksLock held. The lock object is created on first use, so later
		/// calls for the same name get the same object.
		/// </summary>
		private static Object GetFnLock(string filename)
		{
			if(!fnLocks.ContainsKey(filename))
			{
				fnLocks[filename] = new Object();
			}
			return fnLocks[filename];
		}

		public static void WriteDiskImage(String fileName, String stringToWrite, CompressionMode compressionMode = CompressionMode.Uncompressed)
		{
			if(fileName == null)
				return;

			// With compression supported, a journal named "j.json" is written as "j.json.gz";
			// readers choose decompression by that suffix.
			var writeFileName = fileName;
			if(compressionMode == CompressionMode.Compress)
			{
				if(Device.PlatformServices.IsCompressedStreamSupported())
					writeFileName += ".gz";
				else
					Device.PlatformServices.LogWarning("Compressed stream is not supported.  Falling back to uncompressed stream");
			}


			System.Threading.Monitor.Enter(fnLocksLock);
			var fnLock = GetFnLock(writeFileName);
			// fnLocksLock is released inside, so a slow write blocks only callers of this same
			// file name.
			lock (fnLock)
			{
				System.Threading.Monitor.Exit(fnLocksLock);
				Device.PlatformServices.LogDebug("writing to " + writeFileName + ": ");
				try
				{
					using(var fStream = Device.PlatformServices.GetFileWriteStream(writeFileName))
					{
						// Truncation drops the tail of an older, longer image that was written to
						// the same file.
						fStream.SetLength(0);
						fStream.Flush();


						var writeStream = fStream;

						if(compressionMode == CompressionMode.Compress)
						{
							// An empty string leaves a zero-length file even under the .gz name;
							// ReadDiskImage returns "" for such files before trying to decompress
							// them.
							if(stringToWrite.Length > 0)
							{
								if(Device.PlatformServices.IsCompressedStreamSupported())
									writeStream = Device.PlatformServices.GetCompressedStream(fStream, CompressionMode.Compress);
							}
						}
						var byteArray = new UTF8Encoding().GetBytes(stringToWrite);
						if(byteArray.Length > 0)
						{
							writeStream.Write(byteArray, 0, byteArray.Length);
							writeStream.Flush();
						}

						// Only the compression wrapper is disposed here; fStream is disposed by
						// the using block.
						if(writeStream != fStream)
							writeStream.Dispose();
					}
				}
				catch(Exception ex)
				{
					// Write failures are logged and reported as internal exceptions but not
					// rethrown, so callers carry on as though the write happened.
					Device.PlatformServices.LogWarning("Could not write journal: " + ex.Message + "\n" + TinyJson.Serialize(ex, 0, TinyJson.JsonOptions.None));
					Device.PlatformServices.EmitInternalException(ex, true);
				}
				Device.PlatformServices.LogDebug("Finished writing to " + writeFileName + ": ");
			}
		}

		/// <summary>
		/// Reads the stream to its end in 64 KiB chunks and then joins them: 70000 bytes give
		/// chunks of 65536 and 4464, which are copied into one 70000-byte array. An empty stream or
		/// any read failure yields an empty array.
		/// </summary>
		private static byte[] ReadRawStream(Stream readStream)
		{
			var chunks = new List<Tuple<byte[], int>>();
		
			byte[] result = new byte[0];

			// A decompressing stream has no Length; it is read until it ends.
			if(readStream.CanSeek && readStream.Length < 1)
				return result;

			try
			{
				while (true)
				{
					var data = new byte[65536];
					var read = readStream.Read(data, 0, data.Length);
					if (read <= 0)
						break;
					chunks.Add(Tuple.Create(data, read));
				}

				int size = 0;
				foreach (var chunk in chunks)
					size += chunk.Item2;

				result = new byte[size];

				int offset = 0;
				foreach (var chunk in chunks)
				{
					Buffer.BlockCopy(chunk.Item1, 0, result, offset, chunk.Item2);
					offset += chunk.Item2;
				}
			}
			catch{}

			return result;
		}

		internal static byte[] ReadRawDiskImage(String fileName)
		{
			// Uses the same lock order as WriteDiskImage. Unlike ReadDiskImage, the bytes come
			// back undecompressed whatever the file name.
			System.Threading.Monitor.Enter(fnLocksLock);
			var fnLock = GetFnLock(fileName);
			lock (fnLock)
			{
				System.Threading.Monitor.Exit(fnLocksLock);
				Device.PlatformServices.LogDebug("Reading disk image: " + fileName);
				using (var fileStream = Device.PlatformServices.GetFileReadStream(fileName))
					return ReadRawStream(fileStream);
			}
		}

		internal static String ReadDiskImage(String fileName)
		{
			System.Threading.Monitor.Enter(fnLocksLock);
			var fnLock = GetFnLock(fileName);
			lock (fnLock)
			{
				System.Threading.Monitor.Exit(fnLocksLock);
				Device.PlatformServices.LogDebug("Reading disk image: " + fileName);
				try
				{
					using (Stream fileStream = Device.PlatformServices.GetFileReadStream(fileName))
					{
						if(fileStream.Length < 1)
							return "";

						Stream readStream;
						// Decompresses only when the name ends with ".gz" and the platform
						// supports it; otherwise the bytes are read as plain UTF-8.
						if (Device.PlatformServices.IsCompressedStreamSupported() && fileName.EndsWith(".gz"))
							readStream = Device.PlatformServices.GetCompressedStream(fileStream, CompressionMode.Decompress);
						else
							readStream = fileStream;

						var innerResult = ReadRawStream(readStream);

						if(readStream != fileStream)
							readStream.Dispose();

						return Encoding.UTF8.GetString(innerResult, 0, innerResult.Length);
					}
				}
				catch
				{
					// Any failure, including a missing file or bad compressed data, reads as an
					// empty string.
					return "";
				}
			}
		}

		internal static void DeleteFile(string fileName)
		{
			System.Threading.Monitor.Enter(fnLocksLock);
			var fnLock = GetFnLock(fileName);
			lock(fnLock)
			{
				// The entry is removed while both locks are held, so the next caller for this name
				// gets a fresh lock object.
				fnLocks.Remove(fileName);
				System.Threading.Monitor.Exit(fnLocksLock);
				Device.PlatformServices.DeleteFile(fileName);
			}
		}

		internal static void WriteStringToStream(Stream stream, String content, CompressionType compressionType)
		{
			WriteByteArrayToStream(stream, Encoding.UTF8.GetBytes(content), compressionType);
		}


		/// <summary>
		/// None writes the bytes as they are. GZip writes them through a compressed stream that is
		/// disposed before the underlying stream is flushed. Any other value throws.
		/// </summary>
		internal static void WriteByteArrayToStream(Stream stream, byte[] content, CompressionType compressionType)
		{
			switch(compressionType)
			{
				case CompressionType.None:
					stream.Write(content, 0, content.Length);
					stream.Flush();
					break;
				case CompressionType.GZip:
					using(var outputStream = Device.PlatformServices.GetCompressedStream(stream, CompressionMode.Compress))
					{
						outputStream.Write(content, 0, content.Length);
					}
					stream.Flush();
					break;
				default:
					throw new Exception("Unknown compressionType: " + compressionType);
			}
		}


	}
}
