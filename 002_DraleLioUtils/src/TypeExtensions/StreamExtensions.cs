/*
 * Reads every remaining byte of a stream into an array of exactly that size. A seekable stream is
 * read from its start and its position is restored afterwards, even if reading throws. A
 * non-seekable stream is read from its current position.
 */
using System;
using System.IO;

namespace DraleLio.Utils.TypeExtensions {
	public static class StreamExtensions {
		public static byte[] ReadToEnd(this Stream stream) {
			if(stream == null)
				return null;

			long origPosition = 0;
			if(stream.CanSeek) {
				origPosition = stream.Position;
				stream.Position = 0;
			}

			try {
				byte[] readBuffer = new byte[4096];

				int totalBytesRead = 0;
				int bytesRead;

				// Each read fills only the unused tail of the buffer. Once the buffer is full, the
				// count asked for is 0, so Read returns 0 and the loop ends.
				while((bytesRead = stream.Read(readBuffer, totalBytesRead,
						readBuffer.Length - totalBytesRead)) > 0) {
					totalBytesRead += bytesRead;

					if(totalBytesRead == readBuffer.Length) {
						// Probes one byte to tell a stream that ends exactly at the buffer size
						// from one with more data. If more data follows, the buffer is doubled and
						// the probed byte is stored at the next free slot.
						int nextByte = stream.ReadByte();
						if(nextByte != -1) {
							byte[] temp = new byte[readBuffer.Length * 2];
							Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
							Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
							readBuffer = temp;
							totalBytesRead++;
						}
					}
				}

				byte[] buffer = readBuffer;
				// Trims the buffer to the byte count, so a 4096-byte stream returns the buffer
				// itself without a copy.
				if(readBuffer.Length != totalBytesRead) {
					buffer = new byte[totalBytesRead];
					Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
				}
				return buffer;
			}
			finally {
				if(stream.CanSeek)
					stream.Position = origPosition;
			}
		}
	}
}
