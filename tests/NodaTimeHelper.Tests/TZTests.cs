using System;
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
	private static readonly string Aside = Path.Combine(AppContext.BaseDirectory, Shipped);
	private const string Unreachable = "http://localhost:1/tzdb/latest.txt";
	private static readonly HttpListener Server = TzdbServer.Program.Start("http://localhost:5081/tzdb/");

	public TZTests() => TZ.TzdbLatestUrl = Server.Prefixes.Single() + "latest.txt";

	public void Dispose()
	{
		if (File.Exists(Aside)) File.Move(Aside, DataPathHelper.GetFilePath(Shipped));
		foreach (var file in Directory.EnumerateFiles(DataPathHelper.DataDirectory, "*.nzd"))
		{
			if (Path.GetFileName(file) != Shipped) File.Delete(file);
		}
		TZ.ReloadTimeZoneDescriptions();
	}

	private static string PutCorruptFile()
	{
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
		Assert.Contains("2025c", TZ.IanaTimeZoneProvider.VersionId);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public async Task UpdateDownloadsAndLoadsTheServersNewestFile(bool async)
	{
		Assert.True(await Update(async));
		Assert.True(DataPathHelper.FileExists("tzdb2026f.nzd"));
		Assert.Contains("2026f", TZ.IanaTimeZoneProvider.VersionId);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public async Task UpdateFromAnUnreachableServerKeepsTheProvider(bool async)
	{
		TZ.TzdbLatestUrl = Unreachable;
		var provider = TZ.IanaTimeZoneProvider;
		Assert.False(await Update(async));
		Assert.Same(provider, TZ.IanaTimeZoneProvider);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public async Task ReloadWithNoGoodFileDownloadsTheServersNewest(bool async)
	{
		File.Move(DataPathHelper.GetFilePath(Shipped), Aside);
		PutCorruptFile();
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
		await Assert.ThrowsAsync<ApplicationException>(() => Reload(async));
	}
}
