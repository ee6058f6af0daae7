// Stand-in for a NetApp ONTAP cluster, which can't be had here: serves ONTAPI calls over HTTP
// from the children of the data file's <filer user="…" password="…">. Arguments: DATAFILE PORT
using System.Net;
using System.Text;
using System.Xml.Linq;

XElement filer = XElement.Load(args[0]);
string login = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(filer.Attribute("user").Value + ":" + filer.Attribute("password").Value));
HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
listener.Start();
Console.WriteLine("Listening on 127.0.0.1:" + args[1]);
while (true)
{
	HttpListenerContext context = listener.GetContext();
	XElement results = new XElement("results", new XAttribute("status", "passed"));
	if (context.Request.Headers["Authorization"] != login)
		context.Response.StatusCode = 401;
	else
	{
		XElement request = XElement.Load(context.Request.InputStream).Elements().First();
		string name = request.Name.LocalName;
		XElement call = filer.Element(name);
		if (call == null)
			results = new XElement("results", new XAttribute("status", "failed"), new XAttribute("errno", 13005), new XAttribute("reason", "Unable to find API: " + name));
		else if (name.EndsWith("-iter"))
		{
			// The records holding each leaf of the query
			IEnumerable<XElement> leaves = request.Elements().Where(element => element.Name.LocalName == "query").Descendants().Where(element => !element.HasElements);
			// All matching records come back in one reply with max-records ignored, unlike ONTAP,
			// which pages with next-tag.
			List<XElement> records = call.Elements().Where(record => leaves.All(leaf => record.Descendants(leaf.Name.LocalName).Any(element => element.Value == leaf.Value))).ToList();
			results.Add(new XElement("attributes-list", records), new XElement("num-records", records.Count));
		}
		else
			results.Add(call.Elements());
	}
	context.Response.Close(Encoding.UTF8.GetBytes(new XElement("netapp", new XAttribute("version", "1.20"), results).ToString()), false);
}
