/*
 * Checks the updater service against the stub update server: which catalog and bloom-filter
 * callbacks a check sends, and that an update download starts the setup stub. Files on the server
 * are moved away and back in finally blocks to force the exception and download-error callbacks.
 */
using System.IO;
using Agent.Core.Configuration;
using Agent.ServiceCore.Updating;
using Xunit;

namespace Agent.Service.Tests
{
    [Collection("hosts")]
    public class UpdaterTests
    {
        /// <summary>
        /// Each callback is recorded with its notifyUser flag, for example "OnUpdateAvailable
        /// True".
        /// </summary>
        public class Client : Recorder, IUpdaterServiceCallback
        {
            public void OnXMLCatalogUpdated(bool notifyUser) { Add("OnXMLCatalogUpdated " + notifyUser); }
            public void OnBloomFilterUpdated(bool notifyUser) { Add("OnBloomFilterUpdated " + notifyUser); }
            public void OnUpdateAvailable(bool notifyUser) { Add("OnUpdateAvailable " + notifyUser); }
            public void OnUpdateException(bool notifyUser) { Add("OnUpdateException " + notifyUser); }
            public void OnUpdateStarted(bool notifyUser) { Add("OnUpdateStarted " + notifyUser); }
            public void OnUpdateCheckCompleted(bool notifyUser) { Add("OnUpdateCheckCompleted " + notifyUser); }
            public void OnUpdateDownloaded(bool notifyUser) { Add("OnUpdateDownloaded " + notifyUser); }
            public void OnUpdateDownloadError(bool notifyUser) { Add("OnUpdateDownloadError " + notifyUser); }
        }

        private static IUpdaterService Connect(Client client)
        {
            var service = Hosts.Connect<IUpdaterService>(client);
            service.InitialiseConnection();
            return service;
        }

        [Fact]
        public void CheckStoresWhatChangedAndTellsOfTheNewerAgent()
        {
            // With no local catalog or bloom filter, the first check must fetch both.
            File.Delete(Path.Combine(Constants.Directories.Data, "catalog.xml"));
            File.Delete(Path.Combine(Constants.Directories.Data, "bloomfilter.bin"));
            var client = new Client();
            var service = Connect(client);

            service.CheckForUpdate(true);
            // The notifyUser value passed to CheckForUpdate comes back in every callback.
            Assert.Equal(new[] { "OnXMLCatalogUpdated True", "OnBloomFilterUpdated True", "OnUpdateAvailable True", "OnUpdateCheckCompleted True" },
                new[] { client.WaitFor("On"), client.WaitFor("On"), client.WaitFor("On"), client.WaitFor("On") });

            service.CheckForUpdate(false);
            // The files stored by the first check are current, so only the update-available and
            // completion callbacks follow.
            Assert.Equal(new[] { "OnUpdateAvailable False", "OnUpdateCheckCompleted False" }, new[] { client.WaitFor("On"), client.WaitFor("On") });

            var catalog = Path.Combine(Hosts.Stubs, "update-server", "catalog.xml");
            // With the catalog gone from the server, the check reports OnUpdateException.
            File.Move(catalog, catalog + ".away");
            try
            {
                service.CheckForUpdate(true);
                Assert.Equal("OnUpdateException True", client.WaitFor("On"));
            }
            finally
            {
                // Restored in finally because other tests read this catalog.
                File.Move(catalog + ".away", catalog);
            }
        }

        [Fact]
        public void StartUpdateDownloadsAndStartsTheInstallerOnce()
        {
            var installer = Path.Combine(Hosts.Stubs, "update-server", "agent-setup.exe");
            // A marker file in the downloads directory, next to the downloaded setup.
            var ran = Path.Combine(Constants.Directories.Downloads, "agent-setup.exe.ran");
            // Deleted first, so a marker left by an earlier run cannot pass the check below.
            File.Delete(ran);
            var client = new Client();
            Connect(client).StartUpdate();
            Assert.Equal(new[] { "OnUpdateStarted True", "OnUpdateDownloaded True" }, new[] { client.WaitFor("On"), client.WaitFor("On") });
            // No further callback arrives within a second, as the test name's "once" requires.
            Assert.Empty(client.Rest(1000));
            // The marker must contain exactly "/S".
            Assert.Equal("/S", File.ReadAllText(ran));

            // With the setup gone from the server, a new client's update ends in
            // OnUpdateDownloadError.
            File.Move(installer, installer + ".away");
            try
            {
                var second = new Client();
                Connect(second).StartUpdate();
                Assert.Equal(new[] { "OnUpdateStarted True", "OnUpdateDownloadError True" }, new[] { second.WaitFor("On"), second.WaitFor("On") });
            }
            finally
            {
                // Put back in finally because the fixture serves this file to other tests.
                File.Move(installer + ".away", installer);
            }
        }
    }
}
