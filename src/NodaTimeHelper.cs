/*
 * Finds a data folder holding .nzd time zone database files and loads the newest one into a shared
 * NodaTime TzdbDateTimeZoneSource. DataPathHelper resolves the folder lazily by probing the entry
 * assembly, base and current directories and then their ancestors. TZ guards the shared provider
 * with a one-slot semaphore: the first reader loads it, reloads clear and rebuild it, and when no
 * file exists the latest-file URL is fetched and the file it names is downloaded. Ids are resolved
 * as IANA names first, then through the Windows primary mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using NodaTime;
using NodaTime.TimeZones;

namespace NodaTimeHelper;

public static class DataPathHelper
{
	/// <summary>
	/// Lazy runs the directory search once per process, so files added later elsewhere do not move
	/// the chosen folder.
	/// </summary>
	private static readonly Lazy<string> _dataDirectory = new(GetDataDirectory);
	public static string DataDirectory => _dataDirectory.Value;

	private static string GetDataDirectory()
	{
		// Distinct drops duplicate roots, such as when the base and current directory match, so
		// each is probed once; an empty entry when there is no entry assembly is skipped below.
		var searchRoots = new List<string>
		{
			Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? String.Empty,
			AppContext.BaseDirectory,
			Directory.GetCurrentDirectory()
		}.Distinct();

		// Search compiled app directories
		foreach (var root in searchRoots)
		{
			if (String.IsNullOrEmpty(root)) continue;

			var variant = Path.Combine(root, "data");
			if (!Directory.Exists(variant)) continue;

			var files = Directory.EnumerateFiles(variant, "*.nzd");
			if (files.Any()) return variant;
		}

		// Ok, when developer works with reference library source
		foreach (var root in searchRoots)
		{
			if (String.IsNullOrEmpty(root)) continue;

			// Starts at the parent because the root's own data folder was already checked; it
			// returns the nearest ancestor data folder containing an .nzd file.
			var dir = Directory.GetParent(root);
			while (dir != null)
			{
				var variant = Path.Combine(dir.FullName, "data");
				if (!Directory.Exists(variant))
				{
					dir = dir.Parent;
					continue;
				}

				var files = Directory.EnumerateFiles(variant, "*.nzd");
				if (files.Any()) return variant;
				dir = dir.Parent;
			}
		}

		// Returned even if the folder does not exist; GetLastTzdbFilePath creates it before
		// enumerating.
		return Path.Combine(AppContext.BaseDirectory, "data");
	}

	public static string GetFilePath(string fileName)
	{
		return Path.Combine(DataDirectory, fileName);
	}

	/// <summary>
	/// Joins nested parts under the data folder, e.g. ("a", "b.nzd") gives DataDirectory/a/b.nzd.
	/// </summary>
	public static string GetFilePath(params string[] pathParts)
	{
		var parts = new List<string> { DataDirectory };
		parts.AddRange(pathParts);
		return Path.Combine(parts.ToArray());
	}

	public static bool FileExists(string fileName)
	{
		var filePath = GetFilePath(fileName);
		return File.Exists(filePath);
	}
}

public static class TZ
{
	private const int Timeout = 30000;

	private static readonly SemaphoreSlim _ianaProviderLocker = new(1, 1);
	/// <summary>
	/// Volatile so the unlocked read in IanaTimeZoneProvider sees the latest assignment made under
	/// the lock.
	/// </summary>
	private static volatile TzdbDateTimeZoneSource _ianaProvider;

	/// <summary>
	/// The response is read as text whose trimmed content is the URL of the current database file;
	/// that URL's file name decides whether to download.
	/// </summary>
	public static string TzdbLatestUrl { get; set; } = "https://nodatime.org/tzdb/latest.txt";
	
	public static IDateTimeZoneSource IanaTimeZoneProvider
	{
		get
		{
			// Fast path skips the semaphore once a provider is loaded.
			if (_ianaProvider is not null) return _ianaProvider;
			// Wait for at most 30 seconds
			if (!_ianaProviderLocker.Wait(Timeout)) return null;
			try
			{
				// The load method rechecks the field, so threads queued behind the first loader do
				// not read the file again.
				LoadTimeZoneDescriptionsUnderLock();
			}
			finally
			{
				_ianaProviderLocker.Release();
			}
			return _ianaProvider;
		}
	}

	public static DateTimeZone GetTzOrNull(string id)
	{
		if (String.IsNullOrWhiteSpace(id)) return null;

		// Return an IANA time zone. It can be a Windows time zone
		//  converted to IANA time zone.
		DateTimeZone tz;
		try
		{
			// Trying to use ID as IANA time zone name.
			tz = IanaTimeZoneProvider?.ForId(id);
		}
		catch (ArgumentException)
		{
			// Check if it is Windows time zone ID
			if (_ianaProvider?.WindowsMapping.PrimaryMapping.TryGetValue(id, out var ianaTzName) ?? false)
			{
				try
				{
					tz = _ianaProvider.ForId(ianaTzName);
				}
				catch (ArgumentException)
				{
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		return tz;
	}

	private static string GetLastTzdbFilePath()
	{
		var tzHelperFolder = DataPathHelper.DataDirectory;

		if (!Directory.Exists(tzHelperFolder)) Directory.CreateDirectory(tzHelperFolder);
		var files = Directory.EnumerateFiles(tzHelperFolder, "*.nzd");

		var result = "";
		foreach (var file in files)
		{
			// Keeps the ordinally greatest full path, e.g. tzdb-b.nzd beats tzdb-a.nzd; any path
			// beats the empty start, so no files yields "".
			if (String.Compare(file, result, StringComparison.Ordinal) > 0) result = file;
		}

		return result;
	}

	public static void ReloadTimeZoneDescriptions()
	{
		_ianaProviderLocker.Wait();
		try
		{
			// Clearing the field lets the load method's null check pass so it rereads from disk.
			_ianaProvider = null;
			LoadTimeZoneDescriptionsUnderLock();
		}
		finally
		{
			_ianaProviderLocker.Release();
		}
	}

	public static async Task ReloadTimeZoneDescriptionsAsync(CancellationToken ct)
	{
		await _ianaProviderLocker.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			_ianaProvider = null;
			await LoadTimeZoneDescriptionsUnderLockAsync().ConfigureAwait(false);
		}
		finally
		{
			_ianaProviderLocker.Release();
		}
	}

	private static void LoadTimeZoneDescriptionsUnderLock()
	{
		var logger = Log.Logger.ForContext(typeof(TZ));
		if (_ianaProvider is not null) return;

		// Repeats until a file parses: each unreadable file is deleted, so the next pass takes the
		// next newest file or downloads one; a failed download throws ApplicationException.
		bool needRetry;
		do
		{
			needRetry = false;
			var fileName = GetLastTzdbFilePath();
			if (String.IsNullOrWhiteSpace(fileName))
			{
				logger.Information("No time zone descriptions in the directory '{DataPath}'",
					DataPathHelper.DataDirectory);
				var loadOk = LoadTimeZoneDescriptionsFromFtp();
				if (loadOk) fileName = GetLastTzdbFilePath();
				else throw new ApplicationException("Cannot load time zone descriptions from IANA FTP server");
			}

			try
			{
				using var stream = File.OpenRead(fileName);
				_ianaProvider = TzdbDateTimeZoneSource.FromStream(stream);

				logger.Information("Using TimeZone provider version: {IanaProviderVersion}",
					_ianaProvider.VersionId);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Cannot read Time Zones from {FileName}", fileName);
				File.Delete(fileName);
				needRetry = true;
			}
		} while (needRetry);
	}

	private static async Task LoadTimeZoneDescriptionsUnderLockAsync()
	{
		var logger = Log.Logger.ForContext(typeof(TZ));
		if (_ianaProvider is not null) return;

		// Unlike the synchronous loader, stops after five failed reads and returns with the
		// provider still null.
		var retryCount = 5;
		do
		{
			var fileName = GetLastTzdbFilePath();
			if (String.IsNullOrWhiteSpace(fileName))
			{
				logger.Information("No time zone descriptions in the directory '{DataPath}'",
					DataPathHelper.DataDirectory);
				var loadOk = await LoadTimeZoneDescriptionsFromFtpAsync().ConfigureAwait(false);
				if (loadOk) fileName = GetLastTzdbFilePath();
				else throw new ApplicationException("Cannot load time zone descriptions from IANA FTP server");
			}

			try
			{
				await using var stream = File.OpenRead(fileName);
				_ianaProvider = TzdbDateTimeZoneSource.FromStream(stream);

				logger.Information("Using TimeZone provider version: {IanaProviderVersion}",
					_ianaProvider.VersionId);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Cannot read Time Zones from {FileName}", fileName);
				File.Delete(fileName);
				retryCount--;
				continue;
			}

			// Leaves the loop once a file has been read.
			break;
		} while (retryCount > 0);
	}

	public static bool CheckAndUpdateTimeZoneDescriptions()
	{
		// Reloads only when the download step succeeded, which includes the case where the newest
		// file was already present.
		if (!LoadTimeZoneDescriptionsFromFtp()) return false;
		ReloadTimeZoneDescriptions();
		return true;
	}

	public static async Task<bool> CheckAndUpdateTimeZoneDescriptionsAsync()
	{
		if (!await LoadTimeZoneDescriptionsFromFtpAsync().ConfigureAwait(false)) return false;
		await ReloadTimeZoneDescriptionsAsync(CancellationToken.None).ConfigureAwait(false);
		return true;
	}

	private static bool LoadTimeZoneDescriptionsFromFtp()
	{
		var logger = Log.Logger.ForContext(typeof(TZ));
		logger.Information("Loading time zone descriptions from IANA FTP server");
		try
		{
			var lastFileName = Path.GetFileName(GetLastTzdbFilePath());
			using (var client = new WebClient())
			{
				var data = client.DownloadData(TzdbLatestUrl);
				var url = Encoding.ASCII.GetString(data).Trim();
				var fileName = Path.GetFileName(url);
				// Skips the download when the newest local file already has the announced name.
				if (lastFileName != fileName)
				{
					var path = Path.Combine(DataPathHelper.DataDirectory, fileName);
					client.DownloadFile(url, path);
				}
			}

			return true;
		}
		catch (Exception ex)
		{
			logger.Error(ex, "LoadTimeZoneDescriptionsFromFTP");
		}

		return false;
	}

	private static async Task<bool> LoadTimeZoneDescriptionsFromFtpAsync()
	{
		var logger = Log.Logger.ForContext(typeof(TZ));
		logger.Information("Loading time zone descriptions from IANA FTP server");
		try
		{
			var lastFileName = Path.GetFileName(GetLastTzdbFilePath());
			using (var client = new WebClient())
			{
				var data = await client.DownloadDataTaskAsync(TzdbLatestUrl).ConfigureAwait(false);
				var url = Encoding.ASCII.GetString(data).Trim();
				var fileName = Path.GetFileName(url);
				if (lastFileName != fileName)
				{
					var path = Path.Combine(DataPathHelper.DataDirectory, fileName);
					await client.DownloadFileTaskAsync(url, path).ConfigureAwait(false);
				}
			}

			return true;
		}

		catch (Exception ex)
		{
			logger.Error(ex, "LoadTimeZoneDescriptionsFromFTP");
		}

		return false;
	}

	public static IEnumerable<string> GetAllIanaTimezones()
	{
		// Empty when the provider could not be obtained within the timeout.
		return IanaTimeZoneProvider?.GetIds() ?? Array.Empty<string>();
	}
}
