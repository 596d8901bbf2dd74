/*
 * Queries the configuration service over a host connection with no callback client, and compares
 * its answers with the test process's own appSettings and with fixed expectations: the URLs, the
 * licensed features, the languages and a proxy probe.
 */
using System;
using System.Configuration;
using System.Linq;
using Agent.ServiceCore.Configuration;
using Csis.Utilities.Licensing;
using Xunit;

namespace Agent.Service.Tests
{
    [Collection("hosts")]
    public class ConfigTests
    {
        private readonly IConfigService service = Hosts.Connect<IConfigService>(null);

        [Fact]
        public void EachUrlIsItsOwnSetting()
        {
            var settings = ConfigurationManager.AppSettings;
            Assert.Equal(settings["FeedBackUrl"], service.GetFeedBackUrl());
            Assert.Equal(settings["SupportUrl"], service.GetSupportUrl());
            Assert.Equal(settings["FaqUrl"], service.GetFaqUrl());
            Assert.Equal(settings["ManualUrl"], service.GetManualUrl());
            Assert.Equal(settings["ReleaseNotesUrl"], service.GetReleaseNotesUrl());
            Assert.Equal(settings["AlvelioUrl"], service.GetAlvelioUrl());
            Assert.Equal(settings["AlvelioFeaturesUrl"], service.GetAlvelioFeaturesUrl());
        }

        [Fact]
        public void NoFeatureIsEnabledWithoutALicence()
        {
            // Every Features member must report disabled, since the test setup holds no licence.
            Assert.All(Enum.GetValues(typeof(Features)).Cast<Features>(), f => Assert.False(service.IsFeatureEnabled(f)));
        }

        [Fact]
        public void LanguagesAreTheConfiguredOnes()
        {
            // Each language is compared as its code and name joined by a space, in the configured
            // order.
            Assert.Equal(new[] { "en English", "da Dansk", "de Deutsch" }, service.GetAgentLanguages().Select(l => l.Code + " " + l.Name));
        }

        [Fact]
        public void TryProxyGivesTheStatusCodeOrTheFailure()
        {
            // Port 8751 must answer 407, proxy authentication required. Nothing should listen on
            // 8759, so that probe fails with the WebExceptionStatus name ConnectFailure.
            Assert.Equal("407", service.TryProxy("127.0.0.1", 8751));
            Assert.Equal("ConnectFailure", service.TryProxy("127.0.0.1", 8759));
        }
    }
}
