using TaldeRio.Launcher.Models;
using TaldeRio.Launcher.Services;
using Xunit;

namespace TaldeRio.Launcher.Tests;

[Collection(PlatformCollection.Name)]
public sealed class ClientTests(PlatformStub stub)
{
    private string PackageUrl => stub.Url + "/client/package";
    private string PatchManifestUrl => stub.Url + "/client/patch/manifest";

    [Fact]
    public async Task Install_extracts_the_verified_package_and_a_resumed_part_file_completes()
    {
        var destination = Path.Combine(stub.Root, "install");
        var installer = new ClientInstallerService();
        await installer.InstallOrRepairAsync(PackageUrl, destination, null, default);
        Assert.Equal("bin", File.ReadAllText(Path.Combine(destination, "bin32", "garvazo.bin")));
        Assert.True(File.Exists(Path.Combine(destination, ".talderio-client.json")));

        File.WriteAllBytes(stub.PartialDownload, stub.ClientZip[..100]);
        var progress = new Recorder<ClientInstallProgress>();
        await installer.InstallOrRepairAsync(PackageUrl, destination, progress, default);
        Assert.Contains(progress.Items, value => value.Phase == "Download wird fortgesetzt ...");
        Assert.Equal(100, progress.Items[^1].Percent);

        // A part file that was complete when an earlier run stopped goes on to the hash check.
        File.WriteAllBytes(stub.PartialDownload, stub.ClientZip);
        await installer.InstallOrRepairAsync(PackageUrl, destination, null, default);
        Assert.False(File.Exists(stub.PartialDownload));
    }

    [Fact]
    public async Task A_download_with_the_wrong_SHA256_throws_and_is_removed()
    {
        var corrupt = stub.ClientZip[..100];
        corrupt[0] ^= 0xFF;
        Directory.CreateDirectory(Path.GetDirectoryName(stub.PartialDownload)!);
        File.WriteAllBytes(stub.PartialDownload, corrupt);
        var error = await Assert.ThrowsAsync<InvalidDataException>(
            () => new ClientInstallerService().InstallOrRepairAsync(PackageUrl, Path.Combine(stub.Root, "corrupt"), null, default));
        Assert.Contains("SHA-256", error.Message);
        Assert.False(File.Exists(stub.PartialDownload));
    }

    [Fact]
    public async Task Patch_writes_the_files_and_the_state_deletes_removed_files_and_runs_once()
    {
        var client = Path.Combine(stub.Root, "patched");
        stub.Write("old.dat", "alt", client);
        var patches = new ClientPatchService();
        Assert.True(await patches.ApplyAvailablePatchAsync(PatchManifestUrl, client, null, default));
        Assert.Equal("bin P2", File.ReadAllText(Path.Combine(client, "bin32", "garvazo.bin")));
        Assert.Equal("neu", File.ReadAllText(Path.Combine(client, "data", "new.dat")));
        Assert.False(File.Exists(Path.Combine(client, "old.dat")));
        Assert.Equal("P2", await patches.GetInstalledVersionAsync(client, default));
        Assert.Equal("P2", await patches.GetRemoteVersionAsync(PatchManifestUrl, default));
        Assert.False(await patches.ApplyAvailablePatchAsync(PatchManifestUrl, client, null, default));
    }

    [Fact]
    public async Task Patch_refuses_a_path_that_leaves_the_client_folder()
    {
        var settings = Path.Combine(stub.Data, "settings.json");
        var original = File.ReadAllText(settings);
        File.WriteAllText(settings, original.Replace("\"old.dat\"", "\"../outside.dat\""));
        try
        {
            var folder = Path.Combine(stub.Root, "escape");
            stub.Write("outside.dat", "bleibt", folder);
            var error = await Assert.ThrowsAsync<InvalidDataException>(
                () => new ClientPatchService().ApplyAvailablePatchAsync(PatchManifestUrl, Path.Combine(folder, "client"), null, default));
            Assert.StartsWith("Unsicherer Patch-Pfad", error.Message);
            Assert.True(File.Exists(Path.Combine(folder, "outside.dat")));
        }
        finally
        {
            File.WriteAllText(settings, original);
        }
    }

    [Fact]
    public void Start_writes_Freindsstart_bat_with_the_client_arguments()
    {
        Environment.SetEnvironmentVariable("ComSpec", "/bin/true");
        var client = Path.Combine(stub.Root, "game");
        stub.Write("bin32/garvazo.bin", "bin", client);
        var service = new ClientService();
        service.Start(client, "127.0.0.1", 2206, "DEU", "-extra", true);
        var batch = File.ReadAllText(Path.Combine(client, "Freindsstart.bat"));
        Assert.Contains("start \"\" \"bin32\\garvazo.bin\" " + service.BuildArguments("127.0.0.1", 2206, "DEU", "-extra") + "\r\n", batch);
        Assert.Contains("-lang:deu ", batch);
    }

    [Fact]
    public void Start_refuses_a_missing_client_a_bad_port_and_batch_control_characters()
    {
        var service = new ClientService();
        Assert.Throws<FileNotFoundException>(() => service.Start(Path.Combine(stub.Root, "empty"), "127.0.0.1", 2206, "deu", "", false));
        var client = Path.Combine(stub.Root, "refused");
        stub.Write("bin32/garvazo.bin", "bin", client);
        Assert.Throws<InvalidOperationException>(() => service.Start(client, "127.0.0.1", 0, "deu", "", false));
        Assert.Throws<InvalidOperationException>(() => service.Start(client, "127.0.0.1", 2206, "deu", "& del *", false));
        Assert.False(File.Exists(Path.Combine(client, "Freindsstart.bat")));
    }
}
