/*
 * App-update reply: AppUpdater reports an update when Id is non-blank and differs from the stored
 * appId, and extracts only when GZippedDir or GZippedDirBase64 is non-empty.
 */
namespace DraleLio.Utils.Configuration
{
	public class GetAppResponseMessage : GetCappResponseMessage
	{
		public static ConfigBodyType BodyType = ConfigBodyType.GetAppResponse;

		public override short GetBodyType() => (short)BodyType;
		public override byte[] GZippedDir { get; set; }
		public override string GZippedDirBase64 { get; set; }
		public override string Id { get; set; }
		public override int ChunkNumber { get; set; }
		public override int NumberOfChunks { get; set; }

		public GetAppResponseMessage()
		{
		}
	}
}
