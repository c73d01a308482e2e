/*
 * Derives a document group and document name from an application's process name and window title,
 * using tab-separated rules read from a local and a common rules file. GetDocument runs under a
 * single lock: it first returns any document held by the recent file cache, then tries each rule
 * whose process name matches, and the first rule that yields a non-empty group name produces the
 * result. Rules load lazily on first use; reading the local path also starts a file watcher, and a
 * change to that file clears the loaded rules so the next call rereads both files. When the jump
 * list retriever is enabled, it may supply the document name from a recent file and governs
 * whether the result is cached.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.None, CallOrder = 11)]
    public class CustomTitleRetreiver
        : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Directories combined with CustomTitleFileWatcher.FileName to form the common and local
        /// rules file paths.
        /// </summary>
        private readonly string commonRulesDir;
        private readonly string localRulesDir;
        /// <summary>
        /// Guards rulesItems, the recent file cache and the watcher across GetDocument, Dispose and
        /// the file change handler.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentFileCache;
        private CustomTitleFileWatcher changeHandler;
        private string localRulesFilePath;
        private string commonRulesFilePath;
        /// <summary>
        /// Parsed rules, local first then common; null means they are reread on the next access.
        /// </summary>
        private WindowTitleRule[] rulesItems;

        private string LocalRulesFilePath
        {
            get
            {
                // The path is stored before Initialize runs because Initialize reads
                // LocalRulesFilePath again; assigning it afterwards would re-enter this branch
                // without end.
                if (localRulesFilePath == null)
                {
                    localRulesFilePath = GetLocalRulesFilePath();
                    Initialize();    
                }

                return localRulesFilePath;
            }
        }
        private string CommonRulesFilePath => commonRulesFilePath ?? (commonRulesFilePath = GetCommonRulesFilePath());

        private WindowTitleRule[] RulesItems
        {
            get
            {
                // Union compares rules by reference, as WindowTitleRule has no equality override,
                // so every parsed rule is kept, local ones first; a missing or unreadable file
                // contributes an empty array.
                return rulesItems ?? (rulesItems =
                        GetRulesItems(LocalRulesFilePath)
                            .Union(GetRulesItems(CommonRulesFilePath))
                            .ToArray()
                    );
            }
        }

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, CustomTitleFileWatcher.FileName);
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, CustomTitleFileWatcher.FileName);
        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.recentFileCache = new RecentFileCache();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (lockObject)
            {
                if (RulesItems != null)
                {
                    // A non-null cached document short-circuits rule matching entirely.
                    var cachedDocument = recentFileCache.GetOrClearFromCache(application);
                    if (cachedDocument != null)
                    {
                        return cachedDocument;
                    }

                    // Rules are tried in file order; a rule that yields no non-empty group name
                    // falls through to the next one, and only the first success is returned.
                    foreach (WindowTitleRule item in RulesItems.Where(item => string.Equals(application.ProcessName, item.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        string documentGroupName = "";
                        string documentName = "";

                        // populate document group name
                        
                        // 1. find in window title
                        if (item.GroupFormat != null)
                        {
                            // With a format, the whole title is rewritten, e.g. title 'Report.docx
                            // - Word', pattern '^(.*) - Word$', format '$1' gives 'Report.docx'; a
                            // title with no match skips this rule.
                            if (!GetFromRegex(application.WindowTitle, item.GroupPattern, item.GroupFormat, out var from))
                            {
                                continue;
                            }
                            documentGroupName = from;
                        }
                        else
                        {
                            // Without a format, the first capture group whose trimmed text is
                            // non-empty becomes the group name; a failed match leaves it empty,
                            // and if every group is empty the last empty value remains.
                            Match match = Regex.Match(application.WindowTitle, item.GroupPattern);
                            if (match.Success && match.Groups.Count >= 2)
                            {
                                for (int index = 1; index < match.Groups.Count; ++index)
                                {
                                    documentGroupName = match.Groups[index].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentGroupName)) break;
                                }
                            }
                        }

                        // populate document name (if there is no name pattern assign group name)

                        if (item.NamePattern != null)
                        {
                            // 1. find in window title
                            if (item.NameFormat != null)
                            {
                                if (!GetFromRegex(application.WindowTitle, item.NamePattern, item.NameFormat, out var from))
                                {
                                    continue;
                                }
                                documentName = from;
                            }
                            else
                            {
                                // Same first-non-empty-capture rule as for the group name; a
                                // failed match leaves the name empty but does not skip the rule.
                                Match match = Regex.Match(application.WindowTitle, item.NamePattern);
                                if (match.Success && match.Groups.Count >= 2)
                                {
                                    for (int index = 1; index < match.Groups.Count; ++index)
                                    {
                                        documentName = match.Groups[index].ToString().Trim();
                                        if (!string.IsNullOrEmpty(documentName)) break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Rule lines with no name pattern column reuse the group name as the
                            // document name.
                            documentName = documentGroupName;
                        }

                        // An empty group name ends this rule without a result and moves on to the
                        // next matching rule.
                        if (!string.IsNullOrEmpty(documentGroupName))
                        {
                            if (jumpListRecentFileRetriever.IsEnabled)
                            {
                                // The group name and process id are used to look up a recent file;
                                // retryExceeded signals that the retriever has stopped retrying.
                                var (recentFile, retryExceeded) = jumpListRecentFileRetriever.GetRecentFilePathDocument(
                                    documentGroupName,
                                    application.ProcessId.Value);


                                var documentInfo = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = recentFile ?? documentName,
                                    DocumentType = "file"
                                };

                                // - jump list enabled and not obtained from the jump list = may still be in creation
                                //   check the cache retry count before caching
                                //
                                // - jump list enabled and retries not exceeded = fetching the document, not caching
                                //
                                // - fetch forced = retries exceeded => cache the document

                                if (retryExceeded)
                                {
                                    // When no recent file was found even after retries, the
                                    // cache's own retry check decides: while it returns false the
                                    // title-derived name is returned uncached, so later calls
                                    // query the jump list again.
                                    if (recentFile == null)
                                    {
                                        if (!recentFileCache.CheckJumpListFileRetryExceeded(true))
                                        {
                                            // do not cache, still fetching
                                            return documentInfo;
                                        }
                                    }

                                    recentFileCache.Cache(application, documentInfo);
                                }

                                // When retries are not yet exceeded the result is returned without
                                // caching, so the jump list is consulted again next time.
                                return documentInfo;
                            }
                            else
                            {
                                var documentInfo = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = documentName,
                                    DocumentType = "file"
                                };

                                // Without the jump list the title-derived result is cached
                                // immediately.
                                recentFileCache.Cache(application, documentInfo);

                                return documentInfo;
                            }
                        }
                    }
                }

                // Reached when no rule matches the process name or none yields a group name.
                return null;
            }
        }

        /// <summary>
        /// Returns true when the pattern matched at least once; from then holds the title with
        /// every match replaced by the expanded format, so text outside the matches is kept.
        /// </summary>
        private bool GetFromRegex(string windowTitle, string positionRegex, string placeholder, out string from)
        {
            int matchIndex = 0;
            from = Regex.Replace(
                windowTitle, 
                positionRegex, 
                match =>
                {
                    // Counting matches tells a title with no match apart from one whose
                    // replacement happens to equal the original text.
                    matchIndex++;
                    return match.Result(placeholder);
                }
            );
            return matchIndex > 0;
        }

        public void Dispose()
        {
            // Taking the lock keeps disposal from running in the middle of GetDocument or a change
            // notification.
            lock (lockObject)
            {
                Cleanup();
            }
        }

        #region Private methods

        private void Initialize()
        {
            try
            {
                // Cleanup first so a repeated Initialize never leaves an earlier watcher
                // subscribed.
                Cleanup();

                // Only the local rules file is watched; edits to the common file are picked up
                // only when rules are next reloaded.
                changeHandler = new CustomTitleFileWatcher(LocalRulesFilePath);
                changeHandler.Changed += OnRulesFileChanged;
                changeHandler.Start();
            }
            catch (Exception exception)
            {
                // Watcher failures are logged rather than thrown, so rules still load but are not
                // reloaded on change.
                ApplicationLog.WriteError(exception);
            }
        }

        private void Cleanup()
        {
            if (changeHandler != null)
            {
                changeHandler.Stop();
                // Unsubscribing stops the old watcher from calling OnRulesFileChanged.
                changeHandler.Changed -= OnRulesFileChanged;
                changeHandler = null;
            }
        }

        private void OnRulesFileChanged(object sender, EventArgs e)
        {
            lock (lockObject)
            {
                // Clearing the array makes the next RulesItems access reread both files.
                rulesItems = null;
            }
        }

        /// <summary>
        /// One parsed rule line; the patterns are regular expressions matched against the window
        /// title and the formats are replacement strings such as '$1'.
        /// </summary>
        private class WindowTitleRule
        {
            public string ProcessName { get; set; }
            public string GroupPattern { get; set; }
            public string NamePattern { get; set; }
            public string GroupFormat { get; set; }
            public string NameFormat { get; set; }
        }

        private static WindowTitleRule[] GetRulesItems(string filePath)
        {
            try
            {
                string rulesFileContents = "";

                IOHelper.PerformIOActionWithRetry(() =>
                {
                    // A missing file leaves the contents empty, yielding no rules rather than an
                    // error.
                    if (File.Exists(filePath))
                    {
                        rulesFileContents = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });

                // Lines are split on Environment.NewLine; blank lines, lines starting with '#',
                // and lines without a tab after at least one character are dropped.
                return rulesFileContents
                    .Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => !x.StartsWith("#"))
                    .Where(x => x.IndexOfAny(new []{'\t'}) > 0)
                    .Select(line =>
                    {
                        // Columns by index: 0 process name, 1 group pattern, 3 name pattern, 6
                        // group format, 7 name format; columns 2, 4 and 5 are not read here.
                        string[] tokens = line.Split(new[] {'\t'}, StringSplitOptions.None);

                        return new WindowTitleRule
                        {
                            ProcessName = tokens[0].Trim(),
                            GroupPattern = tokens[1].Trim(),
                            NamePattern = GetRulePart(tokens, 3),
                            GroupFormat = GetRulePart(tokens, 6),
                            NameFormat = GetRulePart(tokens, 7)
                        };
                    })
                    .ToArray();
            }
            catch (Exception exception)
            {
                // Any read or parse failure is logged and yields no rules for that file.
                ApplicationLog.WriteError(exception);
            }

            return new WindowTitleRule[0];
        }

        internal static string GetRulePart(string[] tokens, int index)
        {
            // Short lines such as 'notepad', tab, '(.*)' have only two tokens, so every later
            // column reads as null.
            if (tokens.Length <= index)
            {
                return null;
            }

            var token = tokens[index]?.Trim();

            // Whitespace-only columns also count as absent, e.g. ' ' trims to empty and returns
            // null.
            if (token != null && !string.IsNullOrEmpty(token))
            {
                return token;
            }

            return null;
        }

        #endregion
    }
}
