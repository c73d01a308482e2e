/*
 * Identifies the active Bluebeam Revu document for tracking: it recognises the Revu process, takes
 * a PDF file name from the window title, and looks that name up in the RevuDocuments.dat file kept
 * for the product's major version. Parsed lists are cached per major version and reread only when
 * the data file's UTC write time changes. GetDocumentInfo calls LoadDatabase before each lookup so
 * the cache is current.
 */
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.BluebeamRevu
{

    [DocumentRetreiverAttribute(DocumentCacheOption = DocumentCacheOption.FirstAvailable)]
    public class BluebeamRevuRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// Holds the UTC write time of each version's data file as of its last parse, and
        /// LoadDatabase compares it to skip rereading an unchanged file.
        /// </summary>
        private readonly Dictionary<int, DateTime> LastWriteTimeByVersion = new Dictionary<int, DateTime>();

        /// <summary>
        /// Maps each major version to its entries, keyed by file name, as the title shows it. When names
        /// repeat, the entry with the newest LastWriteTime wins. An empty map marks a version whose
        /// data file was missing.
        /// </summary>
        private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentFile>> RevuDocumentListByVersion = new Dictionary<int, IReadOnlyDictionary<string, DocumentFile>>();

        /// <summary>
        /// Checks for right process
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            var processName = application.ProcessName;
            if (null == processName)
            {
                return false;
            }

            // The comparison ignores case, so either executable name matches whatever its
            // capitalisation.
            return processName.IsAnyOfIgnoringCase("Revu", "Bluebeam.Revu.Desktop.Entry"); // bluebeam.revu.desktop.entry.exe
        }

        /// <summary>
        /// Loads document information
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            // The major version chooses the data folder, so without it there is nothing to look
            // up.
            if (!application.ProductMajorPart.HasValue)
            {
                return null;
            }

            try
            {
                var documentPath = GetCurrentDocumentPath(application.WindowTitle);
                if (null == documentPath)
                {
                    return null;
                }

                LoadDatabase(application.ProductMajorPart.Value);

                // Either lookup step yields null for an unknown version or name, and trailing
                // asterisks are stripped first, so "plan.pdf*" is looked up as "plan.pdf".
                var document = RevuDocumentListByVersion.GetValueOrDefault(application.ProductMajorPart.Value)?.GetValueOrDefault(documentPath.TrimEnd('*'));
                if (null == document)
                {
                    ApplicationLog.WriteInfo($"Unloadable document: {documentPath}");
                    return null;
                }

                // The group name is the bare file name, while the document name joins it to the
                // directory stored in the data file.
                return new DocumentInfo
                {
                    DocumentGroupName = document.FileName,
                    DocumentName = Path.Combine(document.Directory, document.FileName),
                    DocumentType = "Bluebeam Revu Document",
                };

            }
            catch (Exception ex)
            {
                // Any failure during the lookup is logged and reported as no document, so it does
                // not propagate to the caller.
                ApplicationLog.WriteError(ex);
                return null;
            }
        }


        /// <summary>
        /// For "productionDrawings.pdf - Bluebeam Revu - [Title Block]" the first pattern yields
        /// "productionDrawings.pdf", and for "a.pdf * - Bluebeam Revu" only the second pattern
        /// matches, giving "a.pdf".
        /// </summary>
        private string GetCurrentDocumentPath(string windowTitle)
        {
            if (string.IsNullOrEmpty(windowTitle))
            {
                return null;
            }

            //Window title is like: productionDrawings.pdf - Bluebeam Revu - [Title Block]
            return GetMatch(@"(?<fileName>(.+.pdf)) - Bluebeam Revu.*", windowTitle) ??
                        GetMatch(@"(?<fileName>(.+.pdf)) \* - Bluebeam Revu.*", windowTitle);
        }

        /// <summary>
        /// Returns the trimmed text of the first group after the whole match, and in both title
        /// patterns the nested groups capture the same text.
        /// </summary>
        private static string GetMatch(string pattern, string input)
        {
            Match match;
            try
            {
                match = Regex.Match(input, pattern);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }

            if (!match.Success || match.Groups.Count < 2)
            {
                return null;
            }

            return match.Groups
                .Cast<Group>()
                .Skip(1)
                .Select(x => x.ToString().Trim())
                .FirstOrDefault();
        }

        /// <summary>
        ///  Loads the database with file path <paramref name="version"/>
        /// </summary>
        /// <param name="version"></param>
        private void LoadDatabase(int version)
        {
            var f = new FileInfo(RevuDataPath(version));
            if (!f.Exists)
            {
                // An empty map is added only once per version, so the error is logged once and any
                // list loaded earlier stays in use if the file later disappears.
                if (!RevuDocumentListByVersion.ContainsKey(version))
                {
                    ApplicationLog.WriteError($"Unloadable file: {f.FullName}");
                    RevuDocumentListByVersion.Add(version, ReadOnlyDictionary<string, DocumentFile>.Empty);
                }
                return;
            }

            // A version first seen with a missing file has no stored time, so the default DateTime
            // never equals the file's time and the file is parsed once it appears.
            if (RevuDocumentListByVersion.GetValueOrDefault(version) != null &&
                LastWriteTimeByVersion.GetValueOrDefault(version) == f.LastWriteTimeUtc)
            {
                return;
            }

            //These are heavy, can have thousands of documents
            RevuDocumentListByVersion[version] = ReadRevuDocuments(f)
                .Select(x => new
                {
                    Key = x.FileName,
                    Value = x
                })
                .GroupBy(x => x.Key)
                .Select(x => x
                    .OrderByDescending(x => x.Value.LastWriteTime)
                    .First()
                )
                .ToDictionary(x => x.Key, x => x.Value);

            // A read failure returns an empty array, so an empty map is stored with this time and
            // the file is not retried until its write time changes again.
            LastWriteTimeByVersion[version] = f.LastWriteTimeUtc;
        }

        /// <summary>
        /// Reads revu documents from the file <paramref name="f"/>
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        private DocumentFile[] ReadRevuDocuments(FileInfo f)
        {
            try
            {
                using FileStream s = f.OpenRead();
                using BinaryReader r = new BinaryReader(s, Encoding.UTF8);

                // UTF-8 decodes the length-prefixed strings, and both readers are disposed when
                // the try exits, including when parsing throws, for example on a truncated file.
                return DocumentReader.ReadAll(r);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError($"Failed to read {f.FullName}: {{0}}", ex);
                return new DocumentFile[0];
            }
        }

        /// <summary>
        /// Creates the path string for the <paramref name="version"/>
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        private string RevuDataPath(int version)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // For version 20 this gives the user's application data folder followed by
            // Bluebeam/Revu/20/RevuDocuments.dat.
            return Path.Combine(Path.Combine(appData, $"Bluebeam/Revu/{version}"), "RevuDocuments.dat");
        }
    }
}
