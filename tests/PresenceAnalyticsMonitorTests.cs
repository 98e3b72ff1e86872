/*
 * Tests the static presence analytics monitor, which keeps one summary for the whole run, so
 * events recorded by every test pile up in it. Each check parses GetSummary as XML: a Summary
 * element describes the app, the host size, the locale and the Kinect status, and an Events
 * element lists Event elements, filtered here by their Name attribute. Start performs the single
 * Startup the monitor allows. Each test fires its own kind of event, so a count such as Single
 * holds however the tests are ordered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Xbox.Input;
using Microsoft.Xbox.Services;
using TorleMex.Common;
using Xunit;

namespace TorleMex.Tests
{
    /// <summary>
    /// The monitor is static and starts once, so every test starts it through Start, the same way.
    /// </summary>
    public class PresenceAnalyticsMonitorTests
    {
        /// <summary>
        /// Guards against a second Startup, which throws InvalidOperationException.
        /// </summary>
        private static bool started;

        private static void Start()
        {
            if (!started)
            {
                // The size and the Kinect status are set before Startup because it records them as
                // VideoSize and the Kinect Status.
                Application.Current.Host.Content.ActualWidth = 1280;
                Application.Current.Host.Content.ActualHeight = 720;
                Kinect.DeviceStatus = KinectDeviceStatus.Connected;
                PresenceAnalyticsMonitor.Startup("Tests", "1.2", new Dictionary<string, string> { { "mode", "test" } });
                started = true;
            }
        }

        private static XElement Summary()
        {
            return XDocument.Parse(PresenceAnalyticsMonitor.GetSummary()).Root;
        }

        private static IEnumerable<XElement> Events(string name)
        {
            // Matches come back in the summary's order, which lists newer events first.
            return Summary().Element("Events").Elements("Event").Where(e => (string)e.Attribute("Name") == name);
        }

        [Fact]
        public void StartupRecordsAppHostAndDevice()
        {
            Start();

            var summary = Summary().Element("Summary");
            Assert.Equal("Tests", (string)summary.Attribute("AppName"));
            Assert.Equal("1.2", (string)summary.Attribute("AppVersion"));
            Assert.Equal("test", (string)summary.Element("InitParams").Attribute("mode"));
            Assert.Equal("1280", (string)summary.Element("VideoSize").Attribute("VideoWidth"));
            Assert.Equal("720", (string)summary.Element("VideoSize").Attribute("VideoHeight"));
            // The locale is read from the current culture and region at startup.
            Assert.Equal(RegionInfo.CurrentRegion.TwoLetterISORegionName, (string)summary.Element("Locale").Attribute("Region"));
            Assert.Equal(CultureInfo.CurrentCulture.TwoLetterISOLanguageName, (string)summary.Element("Locale").Attribute("Language"));
            Assert.Equal("Connected", (string)summary.Element("Kinect").Attribute("Status"));
            Assert.Single(Events("AppStarted"));
        }

        [Fact]
        public void SecondStartupAndEmptyAppNameThrow()
        {
            Start();

            Assert.Throws<InvalidOperationException>(() => PresenceAnalyticsMonitor.Startup("Tests", "1.2", null));
            // ArgumentNullException is expected even though the monitor has already started, so
            // the empty name is rejected before the started check; an empty string counts as
            // missing.
            Assert.Throws<ArgumentNullException>(() => PresenceAnalyticsMonitor.Startup("", "1.2", null));
        }

        [Fact]
        public void NavigationsAreRecordedAndBackStackListsPagesOldestFirst()
        {
            Start();
            var service = new NavigationService();
            service.Navigate(new Uri("/Home.xaml", UriKind.Relative));
            var page = new Page { NavigationService = service, NavigationContext = new NavigationContext() };
            page.NavigationContext.QueryString["id"] = "5";

            // Records the page's current source with its query string, and hooks its frame so that
            // later navigations are recorded too.
            PresenceAnalyticsMonitor.RecordNavigation(page);
            service.Navigate(new Uri("/Details.xaml", UriKind.Relative));

            // Newest first: the later "/Details.xaml" comes before "/Home.xaml?id=5".
            Assert.Equal(new[] { "/Details.xaml", "/Home.xaml?id=5" }, Events("Navigated").Select(e => e.Element("Details").Value));
            // The back stack runs the other way, oldest first, each entry followed by a newline.
            Assert.Equal("/Home.xaml?id=5" + Environment.NewLine + "/Details.xaml" + Environment.NewLine, PresenceAnalyticsMonitor.GetBackStack());
        }

        [Fact]
        public void EventsAreRecordedWithTheirDetails()
        {
            Start();

            PresenceAnalyticsMonitor.UserSignedOn(new Dictionary<string, string> { { "tier", "gold" } });
            PresenceAnalyticsMonitor.MediaEvent("movie-1", UsageEventType.Started);
            PresenceAnalyticsMonitor.MediaRating("movie-1", new UserRating { RatingValue = 4, UserInterest = 2 });
            PresenceAnalyticsMonitor.RecordWebException(new WebException("Unreachable", WebExceptionStatus.ConnectFailure), new Uri("http://localhost/feed"));
            // A Kinect change after Startup is recorded as a KinectStatusChanged event with the
            // new status as its details.
            Kinect.DeviceStatus = KinectDeviceStatus.NotConnected;

            var signOn = Events("SignedOn").Single().Element("Details");
            Assert.Equal("gold", (string)signOn.Attribute("tier"));
            // The sign-on values become attributes of Details, which has no text.
            Assert.Equal("", signOn.Value);
            var media = Events("Media").ToList();
            // The rating was recorded after the Started event, so it comes first in the
            // newest-first list, as media[0].
            Assert.Equal("4", (string)media[0].Element("Details").Element("UserRating").Attribute("RatingValue"));
            Assert.Equal("movie-1", (string)media[1].Attribute("MediaAssetId"));
            Assert.Equal("Started", media[1].Element("Details").Value);
            // The details join the exception's message, a space and its status, then the URI with
            // no separator between them.
            Assert.Equal("Unreachable ConnectFailurehttp://localhost/feed", Events("WebException").Single().Element("Details").Value);
            Assert.Equal("NotConnected", Events("KinectStatusChanged").Single().Element("Details").Value);
        }
    }
}
