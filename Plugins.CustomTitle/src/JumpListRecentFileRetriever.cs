/*
 * Finds the full path of a recently opened document by its name, using the Windows jump list files
 * (*.automaticDestinations-ms) under the user's Recent\AutomaticDestinations folder. Parsed jump
 * lists are cached per app id together with the file's write time, so a file is parsed again only
 * after it has been written since. Jump lists older than seven days are skipped and evicted. Each
 * process id is remembered against the app id whose jump list last matched, so later lookups for
 * that process first re-read only that one file and then fall back to a full folder scan.
 * SetIsEnabled(true) also registers the code-page encoding provider, at most once per instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JumpList.Automatic;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	public class JumpListRecentFileRetriever
	{
		public bool IsEnabled { get; private set; }

		/// <summary>
		/// Age limit: jump lists written before today's midnight minus this span are skipped by
		/// full scans and evicted from the cache.
		/// </summary>
		private readonly TimeSpan _ExpirationDatePass;
		private readonly TimeSpan _WaitFillCachePass;
		/// <summary>
		/// Checked by exact, case-sensitive equality against each jump list file name without its
		/// extension; matching files are left out of full scans.
		/// </summary>
		private readonly string[] _TargetExecutableFiles;
		/// <summary>
		/// Parsed jump lists keyed by app id, each with the file write time it was loaded at, so
		/// unchanged files are not parsed again.
		/// </summary>
		private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _AutomaticDestinations;
		/// <summary>
		/// Process id to the app id of the jump list that last matched for it; created with room
		/// for 10 entries and a one-hour, non-sliding expiration.
		/// </summary>
		private readonly LruCache<int, string> _NumericIndexToAppId;
		private readonly object _Locker;

		/// <summary>
		/// Set once the provider is registered, so later SetIsEnabled(true) calls on this instance
		/// skip registration.
		/// </summary>
		private bool _enabledRegisterProvider;

		public JumpListRecentFileRetriever()
		{
			_ExpirationDatePass = TimeSpan.FromDays(7);
			_WaitFillCachePass = TimeSpan.FromHours(7);
			_TargetExecutableFiles = new string[] { "Powerpnt.exe", "Winword.exe" };
			_AutomaticDestinations = new Dictionary<string, AutomaticDestinationWithTimestamp>();
			_NumericIndexToAppId = new LruCache<int, string>(capacity: 10, expirationDuration: TimeSpan.FromHours(1), slidingExpiration: false);
			_Locker = new object();
		}

		public void SetIsEnabled(bool enabled)
		{
			IsEnabled = enabled;

			if (enabled)
				RegisterEncodingProvider();
		}

		/// <summary>
		/// The full path of the recent file named applicationName (the document group, such as
		/// "Report"), looked up first in the jump list that was found for this process before. The
		/// second value is true when the lookup is done: the file was found, or no jump list is known
		/// for the process, so the caller's own retry count decides when to stop asking. It is false
		/// while the process's known jump list may still be getting the entry.
		/// </summary>
		public (string, bool) GetRecentFilePathDocument(string applicationName, int processId)
		{
			// Null when the process has no remembered app id or when that app id's jump list has
			// since been evicted.
			var destinationWithTimestamp = GetAutomaticDestinationByIndex(processId);

			var (appId, fullName, _) = destinationWithTimestamp is null
				? GetRecentlyFile(applicationName)
				: FindAndGetNewRecentlyDestinationFile(destinationWithTimestamp, applicationName);

			if (appId is not null)
				_NumericIndexToAppId[processId] = appId;

			// For example, a known jump list without the entry yields (null, false) so the caller
			// can ask again, while no known jump list and no match yields (null, true).
			return (fullName, fullName is not null || destinationWithTimestamp is null);
		}

		private (string, string, DateTimeOffset?) GetRecentlyFile(string applicationName)
		{
			UpdateAutomaticDestinations();

			return GetFromAutomaticDestinations(applicationName, _AutomaticDestinations.Values.ToArray());
		}

		private (string, string, DateTimeOffset?) FindAndGetNewRecentlyDestinationFile(AutomaticDestinationWithTimestamp destinationWithTimestamp, string applicationName)
		{
			// Re-reads only this jump list's own source file, and only if it was written after the
			// cached timestamp.
			UpdateAutomaticDestinations(destinationWithTimestamp);

			// Prefers the copy just stored under the app id; if that key is absent, it searches
			// the passed-in copy instead.
			var result = GetFromAutomaticDestinations(applicationName, _AutomaticDestinations.GetValueOrDefault(destinationWithTimestamp.AutomaticDestination.AppId.AppId) ?? destinationWithTimestamp);

			if (result.IsNull() == false)
				return result;

			// The remembered jump list has no match, so every recent jump list file is scanned
			// instead.
			return GetRecentlyFile(applicationName);
		}

		private AutomaticDestinationWithTimestamp GetAutomaticDestinationByIndex(int numericIndex)
		{
			var appId = _NumericIndexToAppId.GetValueOrDefault(numericIndex);

			return appId is null ? null : _AutomaticDestinations.GetValueOrDefault(appId);
		}

		private (string, string, DateTimeOffset?) GetFromAutomaticDestinations(string applicationName, params AutomaticDestinationWithTimestamp[] destinationsWithTimestamp)
		{
			// Candidates are entries whose path contains the name anywhere, ignoring case; any
			// entry whose projection throws is dropped, and the newest LastModified that passes
			// IsDirectChildOf wins.
			var destinationWithDestListEntry =
				destinationsWithTimestamp
					.SelectMany(_ => _.AutomaticDestination.DestListEntries.Select(destListEntry => new { DestinationWithTimestamp = _, DestListEntry = destListEntry }))
					.Where(_ => _.DestListEntry.Path.Contains(applicationName, StringComparison.OrdinalIgnoreCase))
					.Select(_ =>
					{
						try
						{
							return new { FullName = _.DestListEntry.Path, Name = Path.GetFileName(_.DestListEntry.Path), LastModified = _.DestListEntry.LastModified, AppId = _.DestinationWithTimestamp.AutomaticDestination.AppId.AppId };
						}
						catch (Exception)
						{
							return null;
						}
					})
					.Where(_ => _ != null)
					.OrderByDescending(_ => _.LastModified)
					.ToArray()
					.FirstOrDefault(_ => IsDirectChildOf(_.Name, applicationName));

			// With no match, all three values are null, which the callers treat as not found.
			var appId = destinationWithDestListEntry is not null ? destinationWithDestListEntry.AppId : default;
			var fullName = destinationWithDestListEntry is not null ? destinationWithDestListEntry.FullName : default;
			DateTimeOffset? workDateTime = destinationWithDestListEntry is not null ? destinationWithDestListEntry.LastModified : default;

			return (appId, fullName, workDateTime);
		}

		private void UpdateAutomaticDestinations(AutomaticDestinationWithTimestamp destinationWithTimestamp = default)
		{
			var automaticDestinationsFiles = GetAutomaticDestinationsFiles(destinationWithTimestamp is not null ? destinationWithTimestamp.AutomaticDestination.SourceFile : default);

			foreach (var automaticDestinationsFile in automaticDestinationsFiles)
			{
				var existsDestinationWithTimestamp = _AutomaticDestinations.GetValueOrDefault(automaticDestinationsFile.AppId);

				// Skips files that have not been written since they were cached; a newer write
				// time makes the file parse again and replace the entry.
				if (existsDestinationWithTimestamp is not null && automaticDestinationsFile.LastWriteTime <= existsDestinationWithTimestamp.Timestamp)
					continue;

				var automaticDestination = JumpList.JumpList.LoadAutoJumplist(automaticDestinationsFile.FilePath);
				_AutomaticDestinations[automaticDestinationsFile.AppId] = new AutomaticDestinationWithTimestamp(automaticDestination, automaticDestinationsFile.LastWriteTime);
			}

			// Eviction runs after loading and uses each jump list's own app id; the keys are
			// copied to an array first because the dictionary cannot change while its values are
			// enumerated.
			var outdatedDestinationsWithTimestamp = _AutomaticDestinations.Values.Where(ExpirationDateIsPass).Select(_ => _.AutomaticDestination.AppId.AppId).ToArray();

			foreach (var outdatedAppId in outdatedDestinationsWithTimestamp)
				_AutomaticDestinations.Remove(outdatedAppId);
		}

		private DestinationFile[] GetAutomaticDestinationsFiles(string fullName)
		{
			// A known source file is returned on its own, without the age and executable-name
			// filters of the full scan.
			if (fullName is not null)
			{
				var fileInfo = new FileInfo(fullName);

				return new DestinationFile[] { DestinationFile.Create(fullName, fileInfo.LastWriteTime) };
			}

			var resolvedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"Microsoft{Path.DirectorySeparatorChar}Windows{Path.DirectorySeparatorChar}Recent{Path.DirectorySeparatorChar}AutomaticDestinations");

			var directoryInfo = new DirectoryInfo(resolvedPath);

			var automaticDestinationFiles = directoryInfo.GetFiles("*.automaticDestinations-ms");

			return automaticDestinationFiles.Select(_ => DestinationFile.Create(_.FullName, _.LastWriteTime)).Where(LastWriteTimeInExpirationDate).ToArray();
		}

		private void RegisterEncodingProvider()
		{
			lock (_Locker)
			{
				if (_enabledRegisterProvider)
					return;

				// Makes legacy Windows code pages available through Encoding.GetEncoding for the
				// rest of the process.
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

				_enabledRegisterProvider = true;
			}
		}

		private bool ExpirationDateIsPass(AutomaticDestinationWithTimestamp destination)
		{
			// Compares against midnight today, not the current time: with the 7-day span, an entry
			// written 7 days and one hour before today's midnight is evicted, while one written 6
			// days before it is kept.
			return destination.Timestamp < DateTime.Today.Subtract(_ExpirationDatePass);
		}

		private bool LastWriteTimeInExpirationDate(DestinationFile fileWithTimestampAndAppId)
		{
			var workDate = fileWithTimestampAndAppId.LastWriteTime > DateTime.Today.Subtract(_ExpirationDatePass);

			return workDate && _TargetExecutableFiles.Contains(fileWithTimestampAndAppId.AppId) == false;
		}

		/// <summary>
		/// True when the file name is exactly the document name, or the name plus one extension.
		/// For "Report", both "Report.pptx" and "Report" match. "Report.v2.pptx" fails because its
		/// rest has two dots, and "Reports.pptx" fails because its rest does not start with a dot.
		/// </summary>
		internal static bool IsDirectChildOf(string fileName, string applicationName)
		{
			if (string.IsNullOrEmpty(fileName))
				return false;

			if (fileName.StartsWith(applicationName, StringComparison.OrdinalIgnoreCase) == false)
				return false;

			var rest = fileName.Substring(applicationName.Length);

			if (rest.StartsWith(".") && rest.LastIndexOf('.') == rest.IndexOf('.'))
				return true;

			return rest == string.Empty;
		}

		#region DestinationFile

		/// <summary>
		/// A jump list file found on disk, with an app id taken from its name and its last write
		/// time.
		/// </summary>
		internal class DestinationFile
		{
			public string FilePath { get; }
			public string AppId { get; }
			public DateTime LastWriteTime { get; }

			public DestinationFile(string fullName, string appId, DateTime lastWriteTime)
			{
				FilePath = fullName;
				AppId = appId;
				LastWriteTime = lastWriteTime;
			}

			public static DestinationFile Create(string fullName, DateTime lastWriteTime)
			{
				// The app id is the file name without its last extension, so
				// "abc.automaticDestinations-ms" gives "abc".
				var fileName = Path.GetFileNameWithoutExtension(fullName);

				return new DestinationFile(fullName, fileName, lastWriteTime);
			}
		}

		#endregion
	}
}
