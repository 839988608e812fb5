// Stand-in for the tzdb download server (https://nodatime.org/tzdb/), which can't be reached here.
// It serves `latest.txt`, holding the URL of the newest file, and that file: the tzdb data NodaTime embeds.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NodaTime.TimeZones;

namespace TzdbServer;

public static class Program
{
	public static void Main(string[] args)
	{
		var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/tzdb/";
		Start(prefix);
		Console.WriteLine($"Serving {prefix}latest.txt until stopped");
		Thread.Sleep(Timeout.Infinite);
	}

	public static HttpListener Start(string prefix)
	{
		// The served file carries the version of the data embedded in NodaTime, so this stub
		// offers only that release, whereas the public server's latest.txt names the newest
		// published release.
		var fileName = "tzdb" + TzdbDateTimeZoneSource.Default.TzdbVersion + ".nzd";
		var file = new MemoryStream();
		using (var resource = typeof(TzdbDateTimeZoneSource).Assembly.GetManifestResourceStream("NodaTime.TimeZones.Tzdb.nzd"))
		{
			resource.CopyTo(file);
		}

		var listener = new HttpListener();
		listener.Prefixes.Add(prefix);
		listener.Start();
		_ = ServeAsync(listener, prefix, fileName, file.ToArray());
		return listener;
	}

	private static async Task ServeAsync(HttpListener listener, string prefix, string fileName, byte[] file)
	{
		var root = new Uri(prefix).AbsolutePath;
		while (listener.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = await listener.GetContextAsync().ConfigureAwait(false);
			}
			catch (Exception) when (!listener.IsListening)
			{
				return;
			}

			var path = context.Request.Url.AbsolutePath;
			var body = path == root + "latest.txt" ? Encoding.ASCII.GetBytes(prefix + fileName)
				: path == root + fileName ? file : null;
			context.Response.StatusCode = body is null ? 404 : 200;
			if (body is not null) await context.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
			context.Response.Close();
		}
	}
}
