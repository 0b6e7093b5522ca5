// Does the analyzer's part for the HCP4 importer: extract an MDF 3 EventBuffer recording into
// core*_events.bin files, then import them into hyperperiod windows and a project.json.
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Importers.Hcp4;

// Needs exactly three arguments, otherwise it exits with 2. It extracts the recording into the
// output folder, then passes the extracted files and the same task map to the importer. Any
// exception exits with 1.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: Hcp4Import <recording.mdf> <task map: .csv or system.txt> <output folder>");
    return 2;
}

try
{
    MdfExtractResult extracted = await MdfExtractor.RunAsync(
        new MdfExtractorOptions { MdfPath = args[0], TaskMapCsv = args[1], OutputDirectory = args[2] },
        null, Console.WriteLine, CancellationToken.None);

    var importer = new Hcp4SimpleImporter();
    // The output folder also serves as the importer's working directory.
    var request = new ImportRequest { InputFiles = extracted.Files, TaskMapPath = args[1], WorkingDirectory = args[2] };
    // Checking first turns an empty extraction into a specific message instead of a failure inside
    // Import.
    if (!importer.CanImport(request))
    {
        Console.Error.WriteLine($"{importer.Name}: no EVTB core files were extracted.");
        return 1;
    }

    ImportResult result = importer.Import(request, null, CancellationToken.None);
    foreach (string file in result.BinFiles)
        Console.WriteLine($"window: {file}");
    Console.WriteLine($"project: {result.ProjectFile}");
    foreach (string warning in result.Warnings)
        Console.WriteLine($"warning: {warning}");
    return 0;
}
catch (Exception ex)
{
    // For a FileNotFoundException carrying a name, the file is appended, for example "error: msg
    // (x.csv)".
    Console.Error.WriteLine($"error: {ex.Message}{(ex is FileNotFoundException { FileName: { } file } ? $" ({file})" : "")}");
    return 1;
}
