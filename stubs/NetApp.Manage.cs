// Replacement for NetApp's Manage ONTAP SDK (ManageOntap.dll), which no registry serves: the members NetAppServer calls
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace NetApp.Manage
{
	public class NaException(string message, Exception inner = null) : Exception(message, inner);

	public class NaAuthException(string message) : NaException(message);

	public class NaApiFailedException(string message) : NaException(message);

	public class NaProtocolException(string message, Exception inner) : NaException(message, inner);

	public class NaElement
	{
		internal XElement element;

		public NaElement(string name) => element = new XElement(name);

		internal NaElement(XElement element) => this.element = element;

		public string Name => element.Name.LocalName;

		public void AddNewChild(string name, string content) => element.Add(new XElement(name, content));

		public void AddChildElement(NaElement child) => element.Add(child.element);

		public NaElement GetChildByName(string name) => GetChildren().Find(child => child.Name == name);

		public string GetChildContent(string name) => GetChildByName(name)?.GetContent();

		public List<NaElement> GetChildren() => element.Elements().Select(child => new NaElement(child)).ToList();

		public string GetContent() => element.Value;
	}

	public class NaServer
	{
		public enum TRANSPORT_TYPE { HTTP, HTTPS }

		public int Port;
		public TRANSPORT_TYPE TransportType;
		string host, version, login;

		public NaServer(string host, int majorVersion, int minorVersion)
		{
			this.host = host;
			version = majorVersion + "." + minorVersion;
		}

		public void SetAdminUser(string user, string password) => login = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));

		public NaElement InvokeElem(NaElement request)
		{
			string netapp = String.Format("<netapp version=\"{0}\" xmlns=\"http://www.netapp.com/filer/admin\">{1}</netapp>", version, request.element);
			// A cluster's certificate is self-signed
			HttpClient client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
			client.DefaultRequestHeaders.Add("Authorization", "Basic " + login);
			string url = String.Format("{0}://{1}:{2}/servlets/netapp.servlets.admin.XMLrequest_filer", TransportType.ToString().ToLower(), host, Port);
			XElement results;
			try
			{
				HttpResponseMessage response = client.PostAsync(url, new StringContent(netapp, Encoding.UTF8, "text/xml")).GetAwaiter().GetResult();
				if (response.StatusCode == HttpStatusCode.Unauthorized)
					throw new NaAuthException("Authorization failed for " + url);
				results = XElement.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()).Elements().First(element => element.Name.LocalName == "results");
			}
			catch (Exception ex) when (!(ex is NaException))
			{
				throw new NaProtocolException("No ONTAPI reply from " + url, ex);
			}
			if ((string)results.Attribute("status") == "failed")
				throw new NaApiFailedException((string)results.Attribute("reason"));
			return new NaElement(results);
		}
	}
}
