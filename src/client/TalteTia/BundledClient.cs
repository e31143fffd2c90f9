/*
 * Installs the client that ships inside this executable as the embedded "client.zip" resource,
 * under LocalAppData\Fentarix\client. An install counts as done only when both the marker file and
 * the launcher executable exist. Extraction goes to a uniquely named staging folder and is checked
 * before anything touches the live folder. Only then is the old folder renamed aside, the marker
 * written, and the staging folder moved into place. It returns the path of the launcher
 * executable.
 */
using System.IO.Compression;
using System.Reflection;

namespace TalteTia;

internal static class BundledClient
{
    internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Fentarix","client");
    internal static bool Installed => IsInstalledAt(DirectoryPath);

    private static bool IsInstalledAt(string directory)
    {
        return File.Exists(Path.Combine(directory,".fentarix-installed"))&&File.Exists(Path.Combine(directory,"ArcaneMPLauncher.exe"));
    }

    internal static Task<string> EnsureInstalledAsync(IProgress<string> progress,CancellationToken token)
    {
        return EnsureInstalledAtAsync(DirectoryPath,progress,token);
    }

    internal static async Task<string> EnsureInstalledAtAsync(string directory,IProgress<string> progress,CancellationToken token)
    {
        // When the client is already installed, this returns at once and never opens the resource.
        if(IsInstalledAt(directory))return Path.Combine(directory,"ArcaneMPLauncher.exe");
        await Task.Run(() =>
        {
            using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("client.zip")
                ?? throw new InvalidOperationException("Client incluso non disponibile: ricompila con build.bat.");
            using var archive=new ZipArchive(stream,ZipArchiveMode.Read);
            // A random suffix keeps concurrent or leftover staging folders from colliding with
            // each other.
            string staging=directory+".install-"+Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(staging);
            try
            {
                // The trailing separator stops a sibling path such as "client.install-abcX" from
                // passing the prefix test. Any entry that resolves outside staging, for example
                // through "..\", aborts the install.
                string stagingRoot=Path.GetFullPath(staging)+Path.DirectorySeparatorChar;
                for(int index=0;index<archive.Entries.Count;index++)
                {
                    token.ThrowIfCancellationRequested();
                    ZipArchiveEntry entry=archive.Entries[index];
                    string destination=Path.GetFullPath(Path.Combine(staging,entry.FullName));
                    if(!destination.StartsWith(stagingRoot,StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Percorso non valido nel client incluso.");
                    // An entry with an empty Name is a directory entry, meaning its FullName ends
                    // in a slash.
                    if(String.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // ExtractToFile does not overwrite, so an archive with two entries for the
                    // same path throws and the install is abandoned.
                    entry.ExtractToFile(destination);
                    // The percentage uses integer division. For example, entry index 2 of 12
                    // reports (2+1)*100/12 = 25%.
                    progress.Report($"Installazione ArcaneMP… {(index+1)*100/archive.Entries.Count}%");
                }
                foreach(string required in new[]{"ArcaneMPLauncher.exe","ArcaneMPClient.dll","MafiaHubUpdater.exe"})
                    if(!File.Exists(Path.Combine(staging,required)))
                        throw new InvalidDataException("Client incluso incompleto: "+required);
                token.ThrowIfCancellationRequested();
                // The existing folder is renamed with a unique suffix rather than deleted, and
                // nothing here removes it later.
                if(Directory.Exists(directory))Directory.Move(directory,directory+".previous-"+Guid.NewGuid().ToString("N"));
                // The marker is written last, just before the move, so a partial extraction is
                // never reported as installed.
                File.WriteAllText(Path.Combine(staging,".fentarix-installed"),"1.13.0");
                Directory.Move(staging,directory);
            }
            finally
            {
                // After a successful move the staging folder no longer exists, so this only cleans
                // up after a failure or a cancellation.
                if(Directory.Exists(staging))Directory.Delete(staging,true);
            }
        },token);
        return Path.Combine(directory,"ArcaneMPLauncher.exe");
    }
}
