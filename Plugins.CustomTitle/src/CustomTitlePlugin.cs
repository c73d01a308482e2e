/*
 * Sets up the custom-title rules file when the plugin is built, and keeps the jump-list
 * retriever's enabled flag in step with global settings. The constructor moves a rules file from
 * the data directory to the path the title retriever reports, creates that file from the resource
 * text if it is absent, subscribes to settings changes, then applies the current snapshot once.
 * Dispose ends the subscription and disposes the title retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver customTitleRetreiver;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly IDisposable disposable;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
        {
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.customTitleRetreiver = customTitleRetreiver;

            var appSettingsSnapshot = appSettings.GetSnapshot();

            var oldRulesFilePath = Path.Combine(appSettingsSnapshot.DataDir(), "CustomTitle");
            // An old file is moved only when no local file exists or the local file still equals
            // the resource text.
            MoveCustomTitleRulesToNewLocationIfShould(oldRulesFilePath, customTitleRetreiver.GetLocalRulesFilePath());
            EnsureLocalRulesFileExists(customTitleRetreiver.GetLocalRulesFilePath());

            disposable = appSettings.SafeSubscribe(GlobalAppSettingsChanged);

            // Applies the snapshot taken above right away, so the flag matches the settings at
            // construction rather than waiting for a change notification.
            GlobalAppSettingsChanged(appSettingsSnapshot);
        }

        private void GlobalAppSettingsChanged(IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            // A missing setting comes back null and is treated as disabled.
            var isEnabled = settingsSnapshot.Get<bool?>("Plugin.CustomTitle.JumpList.Enabled");
            jumpListRecentFileRetriever.SetIsEnabled(isEnabled ?? false);
        }

        private void MoveCustomTitleRulesToNewLocationIfShould(string oldRulesFilePath, string localRulesFilePath)
        {
            try
            {
                if (!File.Exists(oldRulesFilePath))
                {
                    return;
                }

                // An old file whose text equals the resource text is deleted rather than moved.
                if (File.ReadAllText(oldRulesFilePath) == Resource.LocalizedText)
                {
                    File.Delete(oldRulesFilePath);
                    return;
                }

                // A local file with any other text is kept, and the old file is left in place.
                if (File.Exists(localRulesFilePath))
                {
                    if (File.ReadAllText(localRulesFilePath) == Resource.LocalizedText)
                    {
                        File.Delete(localRulesFilePath);
                        File.Move(oldRulesFilePath, localRulesFilePath);
                    }
                }
                else
                {
                    DirectoryCreateIfNotExist(localRulesFilePath);
                    File.Move(oldRulesFilePath, localRulesFilePath);
                }
            }
            catch (Exception exception)
            {
                // Any I/O failure is logged and swallowed, so construction carries on to the
                // existence check.
                ApplicationLog.WriteError(exception);
            }
        }

        private void EnsureLocalRulesFileExists(string localRulesFilePath)
        {
            try
            {
                if (File.Exists(localRulesFilePath))
                {
                    return;
                }

                DirectoryCreateIfNotExist(localRulesFilePath);
                // A new file gets the same resource text that the migration compares against.
                File.WriteAllText(localRulesFilePath, Resource.LocalizedText);
                ApplicationLog.WriteInfo("Directory deleted - {0}", localRulesFilePath);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        private static void DirectoryCreateIfNotExist(string appDataCustomTitleFilePath)
        {
            var parent = Path.GetDirectoryName(appDataCustomTitleFilePath);

            // GetDirectoryName returns null for a root path, and then nothing is created;
            // CreateDirectory builds every missing level.
            if (parent != null && !Directory.Exists(parent))
            {
                Directory.CreateDirectory(parent);
            }
        }

        public void Dispose()
        {
            // Ends the settings subscription first, so no change callback reaches the retriever
            // during or after its disposal.
            disposable.Dispose();

            customTitleRetreiver.Dispose();
        }
    }
}
