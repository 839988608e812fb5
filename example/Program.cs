/*
 * Runs a command-line tool: "--update URL" sets the tzdb source, runs an update and prints its
 * result; it then prints the loaded data's version, lists every IANA id on "--list", and prints
 * each remaining argument's zone and current UTC offset, or "unknown".
 */
using System;
using System.Linq;
using NodaTime;
using NodaTimeHelper;

namespace Example;

public static class Program
{
	public static void Main(string[] args)
	{
		var ids = args.ToList();
		var update = ids.IndexOf("--update");
		if (update >= 0)
		{
			TZ.TzdbLatestUrl = ids[update + 1];
			Console.WriteLine(TZ.CheckAndUpdateTimeZoneDescriptions());
			ids.RemoveRange(update, 2);
		}

		Console.WriteLine(TZ.IanaTimeZoneProvider.VersionId);
		if (ids.Remove("--list"))
		{
			foreach (var id in TZ.GetAllIanaTimezones()) Console.WriteLine(id);
		}

		var now = SystemClock.Instance.GetCurrentInstant();
		foreach (var id in ids)
		{
			var tz = TZ.GetTzOrNull(id);
			Console.WriteLine(tz is null ? $"{id} -> unknown" : $"{id} -> {tz.Id} {tz.GetUtcOffset(now)}");
		}
	}
}
