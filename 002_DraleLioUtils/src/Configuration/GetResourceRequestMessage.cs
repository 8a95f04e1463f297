using DraleLio.Utils.Networking;

namespace DraleLio.Utils.Configuration
{
	/// <summary>
	/// Request for resources. Its overrides add no behaviour; only BodyType sets it apart from app
	/// and config requests.
	/// </summary>
	public class GetResourceRequestMessage : GetCappRequestMessage
	{
		public static ConfigBodyType BodyType = ConfigBodyType.GetResourceRequest;

		public override short GetBodyType() => (short)BodyType;

		public override string App { get; set; }
		public override string Version { get; set; }
		public override string Entity { get; set; } //This is kind of the root directory name, but it doesn't have to be.  
		public override string Username { get; set; } //Better in Header since will be at beinnig of every transaction, but _byte count_ decided I should put in every request for now
		public override string Hostname { get; set; } //Should combine computer name and orchestrator name - kind of like this is the "code" code and the other is the orchestrator (or code remote)
		public override string ConfigKey { get; set; }
		public override string CurrentId { get; set; }
		public override bool ReturnLatestIdOnly { get; set; } = false;
		public override int ChunkNumber { get; set; }

		public GetResourceRequestMessage()
		{
		}
	}
}
