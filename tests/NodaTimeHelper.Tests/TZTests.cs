/*
 * xUnit tests of TZ and DataPathHelper against the local stub server. Each test points
 * TZ.TzdbLatestUrl at that server, then exercises id lookup, reload and update, including a
 * corrupt newest file, an unreachable URL and a first run in an empty folder. The Reload and
 * Update helpers let each theory run the synchronous and the async path with the same assertions.
 * Dispose puts the shipped file back, deletes every other .nzd file and reloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace NodaTimeHelper.Tests;

// TZ is static: every test is in this one class, so none run in parallel, and each leaves the data folder as it found it.
public class TZTests : IDisposable
{
	private const string Shipped = "tzdb2025c.nzd";
	/// <summary>
	/// Tests that need the data folder to hold no good file move the shipped file here, outside the
	/// data folder, and Dispose moves it back.
	/// </summary>
	private static readonly string Aside = Path.Combine(AppContext.BaseDirectory, Shipped);
	private const string Unreachable = "http://localhost:1/tzdb/latest.txt";
	/// <summary>
	/// Static, so the server starts once, when the class is first used, and is never stopped; it
	/// uses port 5081, not the example server's default of 5080.
	/// </summary>
	private static readonly HttpListener Server = TzdbServer.Program.Start("http://localhost:5081/tzdb/");

	/// <summary>
	/// xUnit builds a new instance for each test, so every test starts with the URL on the local
	/// server, even after an earlier test set Unreachable or a file URL.
	/// </summary>
	public TZTests() => TZ.TzdbLatestUrl = Server.Prefixes.Single() + "latest.txt";

	public void Dispose()
	{
		// The shipped file is restored before the cleanup, so the reload below finds 2025c as the
		// only file and loads it.
		if (File.Exists(Aside)) File.Move(Aside, DataPathHelper.GetFilePath(Shipped));
		foreach (var file in Directory.EnumerateFiles(DataPathHelper.DataDirectory, "*.nzd"))
		{
			if (Path.GetFileName(file) != Shipped) File.Delete(file);
		}
		TZ.ReloadTimeZoneDescriptions();
	}

	private static string PutCorruptFile()
	{
		// Version 2099a names a file newer than any other in the folder, so reload tries this
		// corrupt file first.
		var corrupt = DataPathHelper.GetFilePath("tzdb2099a.nzd");
		File.WriteAllText(corrupt, "not a tzdb file");
		return corrupt;
	}

	private static Task Reload(bool async)
	{
		if (async) return TZ.ReloadTimeZoneDescriptionsAsync(default);
		TZ.ReloadTimeZoneDescriptions();
		return Task.CompletedTask;
	}

	private static Task<bool> Update(bool async)
	{
		// The synchronous result is wrapped in a completed task, so both paths are awaited the
		// same way.
		return async ? TZ.CheckAndUpdateTimeZoneDescriptionsAsync() : Task.FromResult(TZ.CheckAndUpdateTimeZoneDescriptions());
	}

	[Fact]
	public void DataFolderIsTheOutputsAndHoldsTheShippedFile()
	{
		var dir = DataPathHelper.DataDirectory;
		Assert.Equal(Path.Combine(AppContext.BaseDirectory, "data"), dir);
		Assert.Equal(Path.Combine(dir, Shipped), DataPathHelper.GetFilePath(Shipped));
		Assert.Equal(Path.Combine(dir, "a", Shipped), DataPathHelper.GetFilePath("a", Shipped));
		Assert.True(DataPathHelper.FileExists(Shipped));
		Assert.False(DataPathHelper.FileExists("tzdb1999a.nzd"));
	}

	[Fact]
	public void ResolvesIanaAndWindowsIds()
	{
		Assert.Equal("Europe/London", TZ.GetTzOrNull("Europe/London").Id);
		// A Windows id resolves to its IANA zone.
		Assert.Equal("America/New_York", TZ.GetTzOrNull("Eastern Standard Time").Id);
		Assert.Null(TZ.GetTzOrNull("Nowhere/Else"));
		Assert.Null(TZ.GetTzOrNull(" "));
		Assert.Contains("Asia/Tokyo", TZ.GetAllIanaTimezones());
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public async Task ReloadDropsACorruptNewestFile(bool async)
	{
		var corrupt = PutCorruptFile();
		await Reload(async);
		Assert.False(File.Exists(corrupt));
		// With the corrupt file gone, reload falls back to the shipped 2025c data.
		Assert.Contains("2025c", TZ.IanaTimeZoneProvider.VersionId);
	}

	[Theory]
	[InlineData(false, false)]
	[InlineData(true, false)]
	[InlineData(false, true)]
	[InlineData(true, true)]
	public async Task UpdateDownloadsAndLoadsTheServersNewestFile(bool async, bool lineBreak)
	{
		// Serves latest.txt from a file URL instead of the stub. The listed name must match the
		// file the stub serves, and the trailing line break checks that the update still finds it.
		if (lineBreak)
		{
			// A latest.txt whose body ends with a line break.
			var latest = Path.Combine(AppContext.BaseDirectory, "latest.txt");
			File.WriteAllText(latest, Server.Prefixes.Single() + "tzdb2026f.nzd\n");
			TZ.TzdbLatestUrl = new Uri(latest).AbsoluteUri;
		}
		Assert.True(await Update(async));
		Assert.True(DataPathHelper.FileExists("tzdb2026f.nzd"));
		Assert.Contains("2026f", TZ.IanaTimeZoneProvider.VersionId);
	}

	[Fact]
	public void FirstRunWithAnEmptyDataFolderDownloadsTheServersNewest()
	{
		// A fresh folder holds only the copied assemblies and an empty data folder, so the example
		// starts with no tzdb file at all.
		var dir = Directory.CreateTempSubdirectory().FullName;
		Directory.CreateDirectory(Path.Combine(dir, "data"));
		foreach (var file in new[] { "Example.dll", "Example.runtimeconfig.json", "NodaTimeHelper.dll", "NodaTime.dll", "Serilog.dll" })
		{
			File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
		}
		var run = Process.Start(new ProcessStartInfo("dotnet", ["Example.dll", "--update", TZ.TzdbLatestUrl])
			{ WorkingDirectory = dir, RedirectStandardOutput = true });
		var output = run.StandardOutput.ReadToEnd();
		run.WaitForExit();
		// The folder is deleted before the asserts, so it is removed even when they fail.
		Directory.Delete(dir, true);
		// Output starts with the update's result, and the next line is the loaded version.
		Assert.StartsWith("True", output);
		Assert.Contains("2026f", output);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public async Task UpdateFromAnUnreachableServerKeepsTheProvider(bool async)
	{
		TZ.TzdbLatestUrl = Unreachable;
		var provider = TZ.IanaTimeZoneProvider;
		Assert.False(await Update(async));
		// A failed update leaves the very same provider object in place.
		Assert.Same(provider, TZ.IanaTimeZoneProvider);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public async Task ReloadWithNoGoodFileDownloadsTheServersNewest(bool async)
	{
		File.Move(DataPathHelper.GetFilePath(Shipped), Aside);
		PutCorruptFile();
		// With no good file in the folder, reload has to download the server's file.
		await Reload(async);
		Assert.True(DataPathHelper.FileExists("tzdb2026f.nzd"));
		Assert.Contains("2026f", TZ.IanaTimeZoneProvider.VersionId);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public async Task ReloadWithNoGoodFileAndAnUnreachableServerThrows(bool async)
	{
		File.Move(DataPathHelper.GetFilePath(Shipped), Aside);
		PutCorruptFile();
		TZ.TzdbLatestUrl = Unreachable;
		// With no good file and no reachable server, reload throws instead of leaving TZ without
		// data.
		await Assert.ThrowsAsync<ApplicationException>(() => Reload(async));
	}
}
