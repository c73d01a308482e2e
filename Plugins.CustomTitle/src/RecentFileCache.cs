/*
 * Holds at most one resolved document for an application window, plus a count of failed jump list
 * lookups; an entry that is no longer valid is dropped and the count reset.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	public class RecentFileCache
	{
		public int _retryCount;

		private DocumentCacheEntry? _documentCache;

		public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
		{
			_documentCache = new DocumentCacheEntry(applicationInfo, documentInfo, DocumentCacheOption.UseCaption);
		}

		public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
		{
			if (_documentCache is null)
				return null;

			if (_documentCache.IsStillValid(applicationInfo))
				return _documentCache.Document;

			_documentCache = null;
			_retryCount = 0;

			return null;
		}

		/// <summary>
		/// Each counting call also drops the cached document. Starting from 0, the first seven
		/// calls return false and the eighth returns true; false only reads the count.
		/// </summary>
		public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
		{
			if (incrementCounter)
			{
				_documentCache = null;
				_retryCount = _retryCount + 1;
			}

			return _retryCount > 7;
		}

		internal class DocumentCacheEntry : DocumentCache
		{
			public nint CachedWindowHandle { get; set; }

			public DocumentCacheEntry(ApplicationInfo applicationInfo, DocumentInfo document, DocumentCacheOption option) : base(applicationInfo, document, option)
			{
				CachedWindowHandle = applicationInfo.WindowHandle;
			}

			public bool IsStillValid(ApplicationInfo applicationInfo)
			{
				// The window handle must match the one seen at caching and IsUpToDate must hold
				// before IsMatch decides.
				if (IsUpToDate() && applicationInfo.WindowHandle.Equals(CachedWindowHandle))
					return IsMatch(applicationInfo);

				return false;
			}
		}
	}
}
