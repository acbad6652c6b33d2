using TaldeRio.Launcher.Services;
using Xunit;

namespace TaldeRio.Launcher.Tests;

[Collection(PlatformCollection.Name)]
public sealed class ConfigurationTests(PlatformStub stub)
{
    [Fact]
    public void Load_creates_launcher_json_from_the_environment_and_Save_keeps_a_change()
    {
        var localAppData = Path.Combine(stub.Root, "appdata");
        Environment.SetEnvironmentVariable("LOCALAPPDATA", localAppData);
        stub.Write("TaldeRio.Environment.json", """
            { "PlatformApiUrl": "http://127.0.0.1:8188/", "ClientPackageUrl": "http://127.0.0.1:8188/client/package",
              "LocalClientPath": "%LOCALAPPDATA%/Client" }
            """, Path.GetDirectoryName(TaldeRioEnvironmentService.EnvironmentPath));
        try
        {
            var service = new ConfigurationService();
            File.Delete(service.ConfigurationPath);
            var loaded = service.Load();
            Assert.True(File.Exists(service.ConfigurationPath));
            Assert.Equal("http://127.0.0.1:8188", loaded.PlatformApiUrl);
            Assert.Equal(["127.0.0.1", "127.0.0.1", "127.0.0.1"], [loaded.LiveHost, loaded.TestHost, loaded.HomeHost]);
            Assert.Equal("http://127.0.0.1:8188/client/patch/manifest", loaded.ClientPatchManifestUrl);
            Assert.Equal("http://127.0.0.1:8188/client/package", loaded.ClientPackageUrl);
            Assert.Equal(localAppData + "/Client", loaded.ClientPath);
            stub.Write("Client/bin32/garvazo.bin", "bin", localAppData);
            Assert.Equal(loaded.ClientPath, new ClientService().Detect(""));

            // A kept setting survives; the server values stay pinned to the environment.
            loaded.BugPortalUrl = "http://127.0.0.1:3000";
            loaded.PlatformApiUrl = "http://elsewhere:1";
            loaded.LiveHost = "elsewhere";
            service.Save(loaded);
            var reloaded = service.Load();
            Assert.Equal("http://127.0.0.1:3000", reloaded.BugPortalUrl);
            Assert.Equal("http://127.0.0.1:8188", reloaded.PlatformApiUrl);
            Assert.Equal("127.0.0.1", reloaded.LiveHost);
        }
        finally
        {
            File.Delete(TaldeRioEnvironmentService.EnvironmentPath);
        }
    }

    [Fact]
    public void The_environment_beside_a_RELEASES_folder_wins_over_a_LAUNCHER_folder_inside_it()
    {
        var root = Path.Combine(stub.Root, "tree");
        stub.Write("TaldeRio.Environment.json", """{ "PlatformApiUrl": "http://127.0.0.1:1" }""", root);
        var baseDirectory = AppContext.BaseDirectory;
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(root, "RELEASES", "LAUNCHER") + "/");
        try
        {
            Assert.Equal("http://127.0.0.1:1", TaldeRioEnvironmentService.Load().PlatformApiUrl);
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
        }
    }
}
