using DraleLio.Utils.Networking;

namespace DraleLio.Utils.Configuration
{
	/// <summary>
	/// Shared shape of app, config and resource requests. The updaters set ReturnLatestIdOnly for
	/// indication-only checks, and then stop after comparing IDs.
	/// </summary>
	public abstract class GetCappRequestMessage : MessageBody
	{
		public virtual string App { get; set; }
		public virtual string Version { get; set; }
		public virtual string Entity { get; set; } //This is kind of the root directory name, but it doesn't have to be.  
		public virtual string Username { get; set; } //Better in Header since will be at beinnig of every transaction, but _byte count_ decided I should put in every request for now
		public virtual string Hostname { get; set; } //Should combine computer name and orchestrator name - kind of like this is the "code" code and the other is the orchestrator (or code remote)
		public virtual string ConfigKey { get; set; }
		public virtual string CurrentId { get; set; }
		public virtual bool ReturnLatestIdOnly { get; set; } = false;
		public virtual int ChunkNumber { get; set; }

	}
}
