/*
 * Dispatches on the first argument to one of three jobs and returns 0 on success, 1 when any
 * exception escapes, and 2 for an unrecognised command line. import unpacks a bank into a BGM
 * folder and lists what it wrote. playlist turns track paths into a saved XML playlist. build
 * reads and decrypts the game's bank, pairs each stage argument with the playlist entry at the
 * same position, and hands them to the pak builder while echoing progress. File names not given as
 * arguments, such as the output pak, resolve against the working directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using T7Jukebox.Models;
using T7Jukebox.Util;
using T7Jukebox.Util.Models;

// The start: runs the library's jobs from the command line, in the working directory.
try
{
    if (args.Length == 3 && args[0] == "import")
    {
        // The importer finds the table and the .wem files beside the bank, so it takes a full path.
        SoundbankImporter.ImportSoundbank(Path.GetFullPath(args[1]), args[2]);
        // The listed folder matches the importer's output name: slashes of either kind become
        // dashes, so folder Classic/Set is read back from BGM/Classic-Set.
        foreach (string file in Directory.GetFiles(Path.Combine("BGM", args[2].Replace('/', '-').Replace('\\', '-'))))
            Console.WriteLine(file);
    }
    else if (args.Length >= 3 && args[0] == "playlist")
    {
        // Each path is taken as Game/Name.ext, so BGM/Classic/Jungle.wem gives Game Classic, Name
        // Jungle and Path BGM/Classic/Jungle, the extensionless stem beside which the .wem and
        // .stub files sit.
        ObservableCollection<BGM> bgms = new ObservableCollection<BGM>(args.Skip(2).Select(path => new BGM
        {
            Game = Path.GetFileName(Path.GetDirectoryName(path)),
            Name = Path.GetFileNameWithoutExtension(path),
            Path = Path.ChangeExtension(path, null),
        }));
        File.WriteAllBytes(args[1], LoadSave.SavePlaylist(bgms));
        Console.WriteLine($"Saved {bgms.Count} BGMs to {args[1]}");
    }
    else if (args.Length >= 3 && args[0] == "build")
    {
        using (BNKHandler handler = new BNKHandler(args[1], true))
        {
            handler.ReadSoundbank();
            ObservableCollection<BGM> playlist = LoadSave.LoadPlaylist(args[2]);
            // Stages pair with playlist entries by position, and stages beyond the playlist's
            // length get BGM.Default. A malformed ID or flag throws during ToList and lands in the
            // catch below, giving exit code 1.
            List<Stage> stages = args.Skip(3).Select((stage, i) =>
            {
                string[] parts = stage.Split(':');
                if (parts.Length != 4)
                    throw new FormatException("A stage is Name:ID:ID2:Embedded, not " + stage);
                return new Stage
                {
                    Name = parts[0],
                    DefaultSoundbankID = int.Parse(parts[1]),
                    DefaultSoundbankID2 = int.Parse(parts[2]),
                    Embedded = bool.Parse(parts[3]),
                    SelectedBGM = i < playlist.Count ? playlist[i] : BGM.Default,
                };
            }).ToList();
            Progress progress = new Progress();
            // Step() is called as each step ends, so the label of the step just finished is printed.
            progress.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Progress.CurrentStep))
                    Console.WriteLine($"(Step {progress.CurrentStep}/{progress.MaxSteps}) {progress.StepDescriptions[progress.CurrentStep - 1]} done");
            };
            await handler.ConstructPak(stages, progress);
        }
        Console.WriteLine("Wrote " + Path.GetFullPath("Jukebox_P.pak"));
    }
    else
    {
        Console.Error.WriteLine("usage: example import BANK.bnk FOLDER | playlist FILE.xml BGMPATH... | build GAMEBANK.bnk FILE.xml Name:ID:ID2:Embedded...");
        return 2;
    }
    return 0;
}
catch (Exception e)
{
    // An inner exception's message is appended because some failures arrive wrapped, as a rejected
    // playlist does with its XmlException.
    Console.Error.WriteLine(e.InnerException == null ? e.Message : e.Message + " " + e.InnerException.Message);
    return 1;
}
