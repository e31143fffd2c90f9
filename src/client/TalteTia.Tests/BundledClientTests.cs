/*
 * Runs BundledClient.EnsureInstalledAtAsync three times on one folder. The first call is a fresh
 * install, the second is a repeat that must report nothing, and the third is a reinstall after the
 * .fentarix-installed marker is deleted, which must move the old folder aside.
 */
namespace TalteTia.Tests;

public class BundledClientTests
{
    /// <summary>
    /// Unlike Progress&lt;string&gt;, Report runs synchronously on the calling thread, so the list
    /// is complete as soon as the awaited call returns.
    /// </summary>
    private sealed class Reports:List<string>,IProgress<string>{public void Report(string value)=>Add(value);}

    [Fact]
    public async Task InstallsTheBundledClientOnceAndSetsAnUnmarkedFolderAside()
    {
        string root=Isolation.Isolate(),folder=Path.Combine(root,"client");
        var reports=new Reports();
        Assert.Equal(Path.Combine(folder,"ArcaneMPLauncher.exe"),await BundledClient.EnsureInstalledAtAsync(folder,reports,default));
        foreach(string file in new[]{"ArcaneMPLauncher.exe","ArcaneMPClient.dll","MafiaHubUpdater.exe",".fentarix-installed"})
            Assert.True(File.Exists(Path.Combine(folder,file)),file);
        Assert.EndsWith("100%",reports.Last());

        reports.Clear();
        await BundledClient.EnsureInstalledAtAsync(folder,reports,default);
        // With the marker present, the second call is expected to skip the install entirely, so no
        // progress text is reported.
        Assert.Empty(reports);

        File.Delete(Path.Combine(folder,".fentarix-installed"));
        await BundledClient.EnsureInstalledAtAsync(folder,reports,default);
        Assert.True(File.Exists(Path.Combine(folder,".fentarix-installed")));
        // Exactly one client.previous-* folder may exist under root, and it must be the copy whose
        // marker was just deleted, so it holds no marker.
        Assert.False(File.Exists(Path.Combine(Assert.Single(Directory.GetDirectories(root,"client.previous-*")),".fentarix-installed")));
    }
}
