/*
 * Each xUnit test gets a new instance of this class, so each test starts its own stub cluster on a
 * fresh loopback port and kills it on Dispose. Every test runs the sensor as a separate dotnet
 * process, parses its standard output as PRTG XML, and checks channel values, error texts or the
 * debug log file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

// Runs the built sensor as PRTG does, against the stand-in cluster of stubs/ontap
public class SensorTests : IDisposable
{
	static readonly string Bin = AppContext.BaseDirectory;
	readonly int port = FreePort();
	readonly Process filer;

	public SensorTests() => filer = StartFiler(Path.Combine(Bin, "filer.xml"), port);

	public void Dispose() => filer.Kill();

	/// <summary>
	/// Binding to port 0 makes the OS pick an unused port, which is read and then released for the
	/// stub server to take.
	/// </summary>
	static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	static Process Start(string program, string args) => Process.Start(new ProcessStartInfo("dotnet", Path.Combine(Bin, program) + " " + args) { RedirectStandardOutput = true });

	static Process StartFiler(string file, int port)
	{
		Process process = Start("ontap.dll", file + " " + port);
		// Waits for the server's "Listening" line so the sensor never runs before the port is
		// open.
		process.StandardOutput.ReadLine();
		return process;
	}

	/// <summary>
	/// ReadToEnd returns only when the sensor closes its output, so this also waits for the sensor
	/// to finish.
	/// </summary>
	static XElement Sensor(string args) => XElement.Parse(Start("netappcdotvolumesensor.dll", args).StandardOutput.ReadToEnd());

	/// <summary>
	/// The trailing space lets a test append more arguments. Since parseArguments handles arguments
	/// in order and each Parse overwrites Value, a later -uuid or -password replaces the one given
	/// here.
	/// </summary>
	static string Login(int port) => "-host=127.0.0.1 -port=" + port + " -https=0 -user=admin -password=secret -sensorid=1 -uuid=uuid-1 ";

	static string[] Values(XElement prtg) => prtg.Descendants("value").Select(value => value.Value).ToArray();

	static string Error(XElement prtg)
	{
		Assert.Equal("1", (string)prtg.Element("error"));
		return (string)prtg.Element("text");
	}

	[Fact]
	public void ReportsVolumeWithSnapshotsAndLogsTheRun()
	{
		string log = Path.GetTempFileName();
		XElement prtg = Sensor(Login(port) + "-debug=" + log);
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		Assert.Equal("online", (string)prtg.Element("text"));
		// The snapshot ages repeat the sensor's whole-day formula for the two access times. The
		// last three values are total bytes (4096 KiB), the snapshot count and the busy
		// percentage.
		Assert.Equal(new[] { "3221225472", "75", "70", "64424509440", "60", "5368709120", "64000000000", "60", ((now - 1767225600) / 86400).ToString(), ((now - 1796083200) / 86400).ToString(), "4194304", "2", "50" }, Values(prtg));
		// The log lines must appear in exactly this order, and the file must end right after the
		// snapshot call.
		Assert.Matches("DEBUG Server: 127.0.0.1:\\d+ over HTTP\n.*Invoke system-get-version\n.*Invoke system-get-ontapi-version\n.*Ontapi: 1.180\n.*Invoke volume-get-iter\n.*Invoke snapshot-get-iter\n$", File.ReadAllText(log));
	}

	[Fact]
	public void ReportsVolumeWithoutSnapshotsOrOverwriteReserve()
	{
		XElement prtg = Sensor(Login(port) + "-uuid=uuid-2");
		Assert.Equal("restricted", (string)prtg.Element("text"));
		// With no snapshots, the snapshot channels all come out as 0 through the empty-list
		// defaults.
		Assert.Equal(new[] { "100", "900", "90", "0", "900", "90", "0", "0", "0", "0", "0" }, Values(prtg));
	}

	[Theory]
	[InlineData("-host=h -user=u -password=p -sensorid=1", "Missing argument -uuid (Volume UUID)")]
	[InlineData("-host=h -port=x", "Argument -port (The port of the server) must be an integer from 1 to 65535")]
	[InlineData("-host=h -port=65536", "Argument -port (The port of the server) must be an integer from 1 to 65535")]
	[InlineData("-host=h -colour=red", "Unknown argument -colour=red")]
	public void ReportsArgumentErrors(string args, string text)
	{
		// Argument errors are found before any connection is made. Parsing stops at the first bad
		// argument, ahead of the check for missing ones, so the absent -user does not matter in
		// the port cases.
		Assert.Equal(text, Error(Sensor(args)));
	}

	[Fact]
	public void ReportsBadLogin()
	{
		Assert.Equal("Bad login/password ", Error(Sensor(Login(port) + "-password=wrong")));
	}

	[Fact]
	public void ReportsApiFailure()
	{
		string file = Path.GetTempFileName();
		File.WriteAllText(file, "<filer user='admin' password='secret'/>");
		int otherPort = FreePort();
		// This server's filer has no calls at all, so the first ONTAPI call already gets a failed
		// status.
		Process empty = StartFiler(file, otherPort);
		Assert.Equal("API failed", Error(Sensor(Login(otherPort))));
		empty.Kill();
	}

	[Fact]
	public void ReportsProtocolErrorWhereNothingListens()
	{
		// A port just released has no listener, so the connection is refused.
		Assert.Equal("Protocol Error", Error(Sensor(Login(FreePort()))));
	}

	[Fact]
	public void ReportsTimeoutWhenClusterNeverAnswers()
	{
		// The listener accepts TCP connections but never answers, so the request hangs until the
		// one-second -timeout passes.
		TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		Assert.StartsWith("Timeout", Error(Sensor(Login(((IPEndPoint)silent.LocalEndpoint).Port) + "-timeout=1")));
		silent.Stop();
	}

	[Fact]
	public void ReportsUnknownVolumeAndLogsTheReason()
	{
		string log = Path.GetTempFileName();
		Assert.Equal("Error", Error(Sensor(Login(port) + "-uuid=nope -debug=" + log)));
		// An unknown UUID reaches getVolumeCounter's plain Exception, which the log records with
		// its message.
		Assert.Contains("ERROR Error Exception: No volume with UUID nope", File.ReadAllText(log));
	}
}
