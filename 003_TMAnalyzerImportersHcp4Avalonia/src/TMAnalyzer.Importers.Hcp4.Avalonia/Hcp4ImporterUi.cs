/*
 * Runs the HCP4 MDF import as a staged wizard inside RunAsync. A setup dialog extracts the
 * recordings, a background task reads the extracted event files and task maps, and a preview
 * dialog yields a project file and a list of bin files. Those bin files are then imported into a
 * Measurement, which is packed into an .amf file the user picks. Each stage wraps its work in the
 * host's busy indicator, and every failure or dismissed dialog ends the run with null, so a
 * non-null result is always the saved .amf path.
 */
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TMAnalyzer.Core.Functions;
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Core.Parser.Binary;
using TMAnalyzer.Model.Measurements;
using TMAnalyzer.Model.ProjectSettings;

namespace TMAnalyzer.Importers.Hcp4.Avalonia;

    public sealed class Hcp4ImporterUi : IImporterUi
    {
        /// <summary>
        /// .amf save filter.
        /// </summary>
        private static readonly FilePickerFileType AmfFilter =
            new("Analyzer Measurement File (*.amf)")
            {
                Patterns = ["*.amf"]
            };

        public string Title => "Import MDF Measurement (HCP4)";
        public string Glyph => "📥";
        public ImporterUiFramework Framework => ImporterUiFramework.Avalonia;
        public string RequiredLicenseProject => "HCP4";

        public async Task<string?> RunAsync(
            IImporterHost host,
            CancellationToken cancellationToken)
        {
            // The host's owner object is cast directly, so an owner that is not an Avalonia Window
            // makes this cast throw before any dialog opens.
            var owner = (global::Avalonia.Controls.Window)host.OwnerWindow;

            // 1 — first, extract the MDFs → T4 .bin recordings + maps
            //     (this window owns the TASK.MAP selection and validation)
            var setup = new MdfImportWindow();
            // A dismissed dialog (false or null result) and an extraction that produced nothing
            // both stop the import here.
            if (await setup.ShowDialog<bool?>(owner) != true ||
                setup.Extracted.Count == 0)
                return null;
            var outputDir = setup.OutputDirectory;

            // 2 — read the extracted events and preview/assign the tasks
            host.SetBusy("Reading extracted events…");
            List<Hcp4Recording> recordings;
            try
            {
                // Each extracted item becomes one recording built from all its output files read
                // through EvtbFile.Read plus its loaded task map; the token passed to Task.Run
                // only prevents the work from starting, it is not checked inside the loop.
                recordings = await Task.Run(() =>
                    setup.Extracted.Select(item => new Hcp4Recording(
                        item.Label,
                        item.Result.Files.Select(EvtbFile.Read).ToList(),
                        TaskMap.Load(item.TaskMapPath))
                    {
                        MdfPath = item.MdfPath,
                        TaskMapPath = item.TaskMapPath
                    }).ToList(),
                    cancellationToken);
            }
            catch (Exception ex)
            {
                await MessageWindow.ShowAsync(owner, "MDF import failed", ex.Message);
                return null;
            }
            finally { host.SetBusy(); }

            var export = await new MdfPreviewWindow(recordings, outputDir)
                .ShowDialog<ImportResult?>(owner);
            // A null result or a result without a project file means the user left the preview, so
            // nothing is imported.
            if (export?.ProjectFile is null)
                return null;
            // Materialized once so the import and the later packaging use the same file list.
            var binFiles = export.BinFiles.ToArray();

            // 3 — import as a new temporary T4 project
            host.SetBusy("Importing MDF measurement…");
            Measurement measurement;
            try
            {
                // The project file and policies path are copied to locals on the calling thread,
                // and only these copies are captured by the background lambda.
                var projectFile = export.ProjectFile;
                var policiesPath = host.PoliciesPath;
                var project = await Task.Run(
                    () => ProjectFileService.LoadFromJson(projectFile, policiesPath),
                    cancellationToken);
                // Progress<T> posts reports to the synchronization context current when it is
                // constructed, so the importer's progress updates reach SetBusy on that context
                // rather than on the worker thread.
                var progress = new Progress<float>(p =>
                    host.SetBusy("Importing MDF measurement…", p));
                measurement = await Task.Run(() =>
                    new Importer().ImportBinary(
                        binFiles, project, progress, cancellationToken,
                        null, export.ReaderType),
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the import quietly, with no message shown.
                return null;
            }
            catch (Exception ex)
            {
                await MessageWindow.ShowAsync(owner, "MDF import failed", ex.Message);
                return null;
            }
            finally { host.SetBusy(); }

            // 4 — save the .amf and we're done
            var suggested = new DirectoryInfo(outputDir).Name + ".amf";
            // The result may be null when the folder cannot be resolved, in which case the picker
            // opens without a suggested start location.
            var folder = await owner.StorageProvider.TryGetFolderFromPathAsync(outputDir);
            var target = await owner.StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "Save measurement as amf",
                    SuggestedFileName = suggested,
                    SuggestedStartLocation = folder,
                    DefaultExtension = "amf",
                    FileTypeChoices = [AmfFilter],
                    ShowOverwritePrompt = true
                });
            // Declining to save discards the in-memory measurement, but the exported files stay on
            // disk, so the user is told where to find them.
            if (target is null)
            {
                await MessageWindow.ShowAsync(owner, "MDF import",
                    "Import not opened. The exported files remain in: " + outputDir);
                return null;
            }
            var amfPath = target.Path.LocalPath;

            host.SetBusy("Saving measurement…");
            try
            {
                var policiesPath = host.PoliciesPath;
                await Task.Run(() =>
                {
                    // The picker has already asked before overwriting; File.Delete does not throw
                    // when the file is absent, so a new name passes through unchanged.
                    File.Delete(amfPath);
                    AmfPackager.Pack(binFiles, amfPath, measurement, policiesPath);
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                await MessageWindow.ShowAsync(owner, "Saving .amf failed", ex.Message);
                return null;
            }
            finally { host.SetBusy(); }

            // 5 — the importer returns the .amf; the host offers to open it
            return amfPath;
        }
    }
