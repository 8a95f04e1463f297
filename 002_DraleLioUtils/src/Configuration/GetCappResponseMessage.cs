/*
 * Shared shape of update replies: an Id plus the directory payload as bytes or Base64 text, with
 * chunk counters.
 */
using DraleLio.Utils.Networking;

namespace DraleLio.Utils.Configuration
{
	public abstract class GetCappResponseMessage : MessageBody
	{
		public virtual byte[] GZippedDir { get; set; }
		public virtual string GZippedDirBase64 { get; set; }
		public virtual string Id { get; set; }
		public virtual int ChunkNumber { get; set; }
		public virtual int NumberOfChunks { get; set; }
	}
}
