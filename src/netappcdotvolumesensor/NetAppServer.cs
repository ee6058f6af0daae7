/*
 * Talks ONTAPI to one cluster through NaServer. Every call goes through Invoke, which logs the
 * call name and waits at most timeout seconds. getVersion and getAPIVersion flatten a reply into a
 * map of leaf name to text using Leaves. getVolumeCounter does the same for the one volume with a
 * given UUID. getVolumeSnapshots reduces all snapshots with a given provenance UUID to ages, size,
 * count and busy share.
 */
using Lordalix.Logging;
using NetApp.Manage;
using NetAppUtils;

namespace NetAppOntapAPI
{
	public class NetAppServer
	{
		NaServer server;
		string host;
		int timeout;
		Logger logger;

		public NetAppServer(string host, int port, string user, string pass, bool https, int timeout, ref Logger logger)
		{
			// Major 1, minor 20 is the ONTAPI version sent with each request.
			server = new NaServer(host, 1, 20);
			server.Port = port;
			server.TransportType = https ? NaServer.TRANSPORT_TYPE.HTTPS : NaServer.TRANSPORT_TYPE.HTTP;
			server.SetAdminUser(user, pass);
			this.host = host;
			this.timeout = timeout;
			this.logger = logger;
		}

		public string Info() => String.Format("{0}:{1} over {2}", host, server.Port, server.TransportType);

		NaElement Invoke(NaElement request)
		{
			logger.Debug("Invoke " + request.Name);
			// WaitAsync throws TimeoutException once the timeout passes, while the call itself
			// keeps running in the background. GetResult rethrows the call's own exception
			// unwrapped, so callers can catch it by type.
			return Task.Run(() => server.InvokeElem(request)).WaitAsync(TimeSpan.FromSeconds(timeout)).GetAwaiter().GetResult();
		}

		// An -iter call whose query holds the value at the path of elements
		NaElement[] InvokeIter(string call, string value, params string[] path)
		{
			// For path "query", "volume-attributes", "volume-id-attributes", "uuid" and value u,
			// this builds query > volume-attributes > volume-id-attributes > uuid = u. Only the
			// first 1024 records are asked for.
			NaElement request = new NaElement(call);
			request.AddNewChild("max-records", "1024");
			NaElement parent = request;
			foreach (string name in path.SkipLast(1))
			{
				NaElement child = new NaElement(name);
				parent.AddChildElement(child);
				parent = child;
			}
			parent.AddNewChild(path.Last(), value);
			NaElement list = Invoke(request).GetChildByName("attributes-list");
			// A reply with no attributes-list, meaning nothing matched, gives an empty array.
			return list == null ? new NaElement[0] : list.GetChildren().ToArray();
		}

		// Every leaf below the element, by element name
		static Dictionary<string, string> Leaves(NaElement element, Dictionary<string, string> leaves = null)
		{
			leaves ??= new Dictionary<string, string>();
			List<NaElement> children = element.GetChildren();
			// Only elements without children are stored. Two leaves with the same name overwrite
			// each other, and the later one in document order wins.
			if (children.Count == 0)
				leaves[element.Name] = element.GetContent();
			children.ForEach(child => Leaves(child, leaves));
			return leaves;
		}

		public Dictionary<string, string> getVersion() => Leaves(Invoke(new NaElement("system-get-version")).GetChildByName("version-tuple"));

		public Dictionary<string, string> getAPIVersion() => Leaves(Invoke(new NaElement("system-get-ontapi-version")));

		public Dictionary<string, string> getVolumeCounter(string uuid)
		{
			NaElement volume = InvokeIter("volume-get-iter", uuid, "query", "volume-attributes", "volume-id-attributes", "uuid").FirstOrDefault();
			// No matching volume raises a plain Exception carrying the UUID.
			return Leaves(volume ?? throw new Exception("No volume with UUID " + uuid));
		}

		// access-time in Unix seconds, total in KiB
		public Dictionary<string, string> getVolumeSnapshots(string provenanceUuid)
		{
			NaElement[] snapshots = InvokeIter("snapshot-get-iter", provenanceUuid, "query", "snapshot-info", "volume-provenance-uuid");
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			// Ages are whole days, truncated, so an access 90000 seconds ago counts as 1.
			// DefaultIfEmpty(0) lets Max and Min give 0 when there are no snapshots. A missing or
			// non-numeric access-time makes Utils.Convert throw FormatException.
			long[] days = snapshots.Select(snapshot => (now - Utils.Convert<long>(snapshot.GetChildContent("access-time"), "access-time")) / 86400).DefaultIfEmpty(0).ToArray();
			// total is summed in KiB and multiplied by 1024, so 4096 KiB gives 4194304. busy is
			// the integer percentage of busy snapshots, so one of two gives 50. Math.Max keeps an
			// empty list at 0 instead of dividing by zero.
			return new Dictionary<string, string>
			{
				["oldest"] = days.Max().ToString(),
				["latest"] = days.Min().ToString(),
				["total_bytes"] = (snapshots.Sum(snapshot => Utils.Convert<long>(snapshot.GetChildContent("total"), "total")) * 1024).ToString(),
				["count_snapshots"] = snapshots.Length.ToString(),
				["busy"] = (snapshots.Count(snapshot => snapshot.GetChildContent("busy") == "true") * 100 / Math.Max(snapshots.Length, 1)).ToString(),
			};
		}
	}
}
