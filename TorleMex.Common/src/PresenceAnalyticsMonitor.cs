using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Xml.Linq;
using TorleMex.Utilities;
using Microsoft.Xbox.Input;
using Microsoft.Xbox.Services;

namespace TorleMex.Common
{
    /// <summary>
    /// Presence analytics monitor class.
    /// </summary>
    public static class PresenceAnalyticsMonitor
    {
        #region PAM Fields
        /// <summary>
        /// Maximum depth of our back stack.
        /// </summary>
        private const int MaxNavigationDepth = 15;

        /// <summary>
        /// Maximum number of Pam events we can store.
        /// Pam events are navigation or kinect events.
        /// </summary>
        private const int MaxEventsRecorded = 10000;

        /// <summary>
        /// Turns the recording of PAM on or off.
        /// </summary>
        private static bool PAMEnabled = true;

        /// <summary>
        /// Back stack of Urls that we hit.
        /// </summary>
        private static readonly Stack<Uri> BackStack = new Stack<Uri>(MaxNavigationDepth);

        /// <summary>
        /// PAM events recorded to the back stack.
        /// </summary>
        private static readonly Stack<PamEvent> Events = new Stack<PamEvent>(MaxEventsRecorded);

        /// <summary>
        /// Whether the monitor has been shut down.
        /// </summary>
        private static bool isShutDown;

        /// <summary>
        /// Whether the monitor has been started.
        /// </summary>
        private static bool isStarted;
        #endregion

        #region PAM
        /// <summary>
        /// Event names are written into the summary XML as their enum text, so renaming a member
        /// changes the recorded output.
        /// </summary>
        private enum PamEvents
		{
			AppStarted,
			AppExited,

			Navigated,

			KinectEngaged,
			KinectStatusChanged,
            GamePadButton,

			SignedOn,
			SignedOff,

			ServiceSignedOn,
			ServiceSignedOff,

			Exception,
			WebException,
			Media,
			PresenceChanged,
			CommandExecuted,
			WebRequest,
			WebFailure,
            RuneSearch,
			TextSearch,
			ApplyFilter,
			ApplySort,
			ShareOnFacebook,
			ErrorShown
		}

		/// <summary>
		/// Only media events and media ratings set a category other than Application; their XML
		/// does not include the category.
		/// </summary>
		public enum PamEventCategory
		{
			Application,	// Navigation, Startup, etc...
			Media,
			MediaRating
		}

        /// <summary>
        /// NavigationService we're currently using.
        /// </summary>
        private static NavigationService navigationService;

        /// <summary>
        /// One recorded entry. Subclasses only preset the asset id, details and category; they
        /// share the same XML output.
        /// </summary>
        private class PamEvent
		{
			public PamEvent( PamEvents whatEvent, DateTime relativeTo )
			{
				this.What = whatEvent;
				// Gives now minus start time, so the offset is never negative. For a start at
				// 10:00:00 and an event at 10:00:05, When is 00:00:05.
				this.When = DateTime.UtcNow.Subtract(relativeTo);
				this.Category = PamEventCategory.Application;
			}

            public PamEvents What { get; private set; }
            public TimeSpan When { get; private set; }

		    public object Details { get; internal set; }

			public PamEventCategory Category { get; internal set; }

			protected string MediaAssetId { get; set; }

            public virtual XElement GetXml()
            {
                var eventElement = new XElement("Event");

                // The TimeSpan is written in its XML duration form, such as "PT5S".
                eventElement.Add(new XAttribute("Time", this.When));

                eventElement.Add(new XAttribute("Name", this.What));

                // The asset id attribute appears only for the media subclasses, since only they
                // set it.
                if (!string.IsNullOrEmpty(this.MediaAssetId))
                {
                    eventElement.Add(new XAttribute("MediaAssetId", this.MediaAssetId));
                }

                if (this.Details != null)
                {
                    eventElement.Add(this.GetDetailsXml());
                }

                return eventElement;
            }

		    /// <summary>
		    /// Returns null when Details is null. GetXml checks this first, so it never adds a null
		    /// child.
		    /// </summary>
		    public virtual XElement GetDetailsXml()
		    {
                XElement details = null;

		        if (null != this.Details)
		        {
                    details = new XElement("Details");

                    if (this.Details is Dictionary<string, string>)
                    {
                        // Our non-pii details dictionary.
                        foreach (KeyValuePair<string, string> pair in (Dictionary<string, string>)this.Details)
                        {
                            // Each key becomes an XML attribute name, so a key that is not a valid
                            // XML name throws here. A duplicate key cannot occur because
                            // dictionary keys are unique.
                            details.Add(new XAttribute(pair.Key, pair.Value));
                        }
                    }

                    // A rating becomes a nested element. Any other Details value, neither a
                    // dictionary nor a rating, becomes the element text via ToString().
                    else if (this.Details is UserRating)
                    {
                        UserRating rating = (UserRating)this.Details;

                        XElement userRating = new XElement("UserRating");
                        userRating.Add(new XAttribute("RatingValue", rating.RatingValue.ToString()));
                        userRating.Add(new XAttribute("UserInterest", rating.UserInterest.ToString()));
                        userRating.Add(new XAttribute("LastUpdated", rating.LastUpdated.ToString()));

                        details.Add(userRating);
                    }
                    else
                    {
                        details.Value = this.Details.ToString();
                    }
		        }

                return details;
		    }
		}

		/// <summary>
		/// Recorded under the Media name with Media category. Details holds the usage event type,
		/// so its ToString() becomes the Details text.
		/// </summary>
		private class PamMediaEvent : PamEvent
        {
            public PamMediaEvent(string mediaAssetId, UsageEventType mediaEvent, DateTime relativeTo)
                : base(PamEvents.Media, relativeTo)
			{
                this.MediaAssetId = mediaAssetId;
                this.Details = mediaEvent;
				this.Category = PamEventCategory.Media;
			}
		}


        /// <summary>
        /// Shares the Media event name with PamMediaEvent, so only the category (MediaRating) and
        /// the nested UserRating element tell the two apart.
        /// </summary>
        private class PamMediaRatingEvent : PamEvent
        {
            public PamMediaRatingEvent(string mediaAssetId, UserRating rating, DateTime relativeTo)
                : base(PamEvents.Media, relativeTo)
            {
                this.MediaAssetId = mediaAssetId;
                this.Details = rating;
                this.Category = PamEventCategory.MediaRating;
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the application name.
        /// </summary>
        public static string ApplicationName { get; private set; }

        /// <summary>
        /// Gets the application version.
        /// </summary>
        public static string ApplicationVersion { get; private set; }

        /// <summary>
        /// Gets the UTC time the app was started.
        /// </summary>
        public static DateTime StartTime { get; private set; }

        /// <summary>
        /// Gets the width of the video.
        /// </summary>
        public static double VideoWidth { get; private set; }

        /// <summary>
        /// Gets the height of the video.
        /// </summary>
        public static double VideoHeight { get; private set; }

        /// <summary>
        /// Gets the Kinect device status.
        /// </summary>
        public static KinectDeviceStatus KinectStatus { get; private set; }

        /// <summary>
        /// Gets a value indicating whether has omu.
        /// </summary>
        public static bool HasOMU { get; private set; }

        /// <summary>
        /// Gets the locale.
        /// </summary>
        public static string Locale { get; private set; }

        /// <summary>
        /// Gets the language being used by service.
        /// </summary>
        public static string Language { get; private set; }

        /// <summary>
        /// Gets a value indicating whether running in trial mode.
        /// </summary>
        public static bool IsTrialMode { get; private set; }

        /// <summary>
        /// Gets the uri of the current page.
        /// </summary>
        public static Uri CurrentPageUri { get; private set; }

        /// <summary>
        /// Can be null. GetSummary then writes an empty InitParams element.
        /// </summary>
        public static IDictionary<string, string> InitParams { get; private set; }
        #endregion

        #region Startup/Shutdown
        /// <summary>
        /// The startup.
        /// </summary>
        public static void Startup(string appName, string appVersion, IDictionary<string, string> initParams)
        {
            // An empty name also raises ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(appName))
            {
                throw new ArgumentNullException("appName");
            }

            if (string.IsNullOrEmpty(appVersion))
            {
                throw new ArgumentNullException("appVersion");
            }

            // The argument checks run first, so bad arguments throw even on a second call.
            if (isStarted)
            {
                throw new InvalidOperationException("Already started");
            }

            ApplicationName = appName;
            ApplicationVersion = appVersion;
            InitParams = initParams;

            // This is set before the AppStarted event is recorded, because RecordEvent drops
            // events while isStarted is false.
            isStarted = true;
            StartTime = DateTime.UtcNow;

            // The content size is read once at startup, so later resizes are not reflected in the
            // summary.
            VideoWidth = Application.Current.Host.Content.ActualWidth;
            VideoHeight = Application.Current.Host.Content.ActualHeight;

            Locale = LocalizationHelper.TwoLetterIsoRegionName;
            Language = LocalizationHelper.TwoLetterIsoLanguageName;
            KinectStatus = Kinect.DeviceStatus;
            Kinect.DeviceStatusChanged += KinectDeviceStatusChanged;

            // The event is built from StartTime itself, so its offset is zero or just above it.
            RecordEvent(new PamEvent(PamEvents.AppStarted, StartTime));
        }

        /// <summary>
        /// The shutdown.
        /// </summary>
        public static void Shutdown()
        {
            // A second call throws. RecordEvent does not check isShutDown, so events recorded
            // after this are still stored.
            if (isShutDown)
            {
                throw new InvalidOperationException("Already shutdown");
            }

            // AppExited is recorded before the flag is set, so this event always reaches
            // RecordEvent.
            RecordEvent(new PamEvent(PamEvents.AppExited, StartTime));
            isShutDown = true;
        }
        #endregion

        #region Record PAM
        /// <summary>
        /// Record events.
        /// </summary>
        /// <param name="page">Page serves as our navigation target.</param>
        public static void RecordNavigation(Page page)
        {
            if (null == page)
            {
                throw new ArgumentNullException("page");
            }

            // Handlers are attached only when the page brings a different service. Handlers on a
            // previous service are detached first.
            if (navigationService != page.NavigationService)
            {
                if (null != navigationService)
                {
                    navigationService.Navigated -= NavigationServiceNavigated;
                    navigationService.Navigating -= NavigationServiceNavigating;
                }

                navigationService = page.NavigationService;
                navigationService.Navigated += NavigationServiceNavigated;
                navigationService.Navigating += NavigationServiceNavigating;
            }

            // GetLastPageUri can push the service's current source onto BackStack as a side
            // effect, before the push in the overload below.
            Uri fromUri = GetLastPageUri(navigationService);
            Uri pageUri = GetPageUri(page);

            RecordNavigation(pageUri, fromUri, NavigationMode.New, page.NavigationContext);
        }

        /// <summary>
        /// RecordNavigation
        /// </summary>
        /// <param name="uri">Uri navigated to</param>
        /// <param name="mode">NavigationMode</param>
        /// <param name="context">Context parameters</param>
        public static void RecordNavigation(Uri uri, Uri fromUri, NavigationMode mode, NavigationContext context)
        {
            // A null uri throws NullReferenceException here. There is no null check, and the
            // Navigating handler passes e.Uri directly.
            string uriString = uri.ToString();
            
            // If we have query enclosed, don't add it.
            if (!uriString.Contains("?"))
            {
                // Let's see if we have context.
                string contextQuery = GetNavigationQuery(context);
                if (contextQuery.Length > 0)
                {
                    uriString = uriString + "?" + contextQuery;
                }
            }

            CurrentPageUri = new Uri(uriString, UriKind.RelativeOrAbsolute);

            var pageEvent = new PamEvent(PamEvents.Navigated, StartTime);
            pageEvent.Details = uriString;
            RecordEvent(pageEvent);

            // Uri's != compares by value, so navigating again to the same page leaves only one
            // entry on top.
            if (BackStack.Count == 0 || BackStack.Peek() != CurrentPageUri)
            {
                BackStack.Push(CurrentPageUri);
            }
        }

        /// <summary>
        /// RecordErrorShown
        /// </summary>
        /// <param name="message"></param>
        public static void RecordErrorShown(string message)
        {
            var errorEvent = new PamEvent(PamEvents.ErrorShown, StartTime);
            errorEvent.Details = message;
            RecordEvent(errorEvent);
        }

        /// <summary>
        /// RecordKinectEngaged
        /// </summary>
        public static void KinectEngaged()
        {
            RecordEvent(new PamEvent(PamEvents.KinectEngaged, StartTime));
        }

        /// <summary>
        /// Game pad button down
        /// </summary>
        public static void GamePadButtonDown(GamePadButton button)
        {
            var gpad = new PamEvent(PamEvents.GamePadButton, StartTime);
            gpad.Details = button;

            PresenceAnalyticsMonitor.RecordEvent(gpad);
        }

        /// <summary>
        /// UserSignedOn
        /// </summary>
        /// <param name="nonPiiDetails">dictionary of detail for the sign on</param>
        public static void UserSignedOn(Dictionary<string, string> nonPiiDetails)
        {
            var signOn = new PamEvent(PamEvents.SignedOn, StartTime);
            
            signOn.Details = nonPiiDetails;

            PresenceAnalyticsMonitor.RecordEvent(signOn);
        }

        /// <summary>
        /// UserSignedOff
        /// </summary>
        public static void UserSignedOff()
        {
            PresenceAnalyticsMonitor.RecordEvent(new PamEvent(PamEvents.SignedOff, StartTime));
        }

        /// <summary>
        /// ServiceSignOn
        /// </summary>
        public static void ServiceSignOn()
        {
            RecordEvent(new PamEvent(PamEvents.ServiceSignedOn, StartTime));
        }

        /// <summary>
        /// ServiceSignOff
        /// </summary>
        public static void ServiceSignOff()
        {
            RecordEvent(new PamEvent(PamEvents.ServiceSignedOff, StartTime));
        }

        /// <summary>
        /// WebRequest
        /// </summary>
        /// <param name="uri"></param>
        public static void WebRequest(Uri uri)
        {
            var webEvent = new PamEvent(PamEvents.WebRequest, StartTime);
            webEvent.Details = uri;

            PresenceAnalyticsMonitor.RecordEvent(webEvent);
        }

        /// <summary>
        /// WebFailure
        /// </summary>
        /// <param name="uri"></param>
        public static void WebFailure(Uri uri)
        {
            var webEvent = new PamEvent(PamEvents.WebFailure, StartTime);
            webEvent.Details = uri;

            PresenceAnalyticsMonitor.RecordEvent(webEvent);
        }

        /// <summary>
        /// MediaFailure
        /// </summary>
        /// <param name="mediaAssetId"></param>
        public static void MediaFailure(string mediaAssetId)
        {
            var mediaEvent = new PamEvent(PamEvents.Media, StartTime);
            mediaEvent.Details = mediaAssetId;

            PresenceAnalyticsMonitor.RecordEvent(mediaEvent);
        }


        /// <summary>
        /// Records commands executed.
        /// </summary>
        public static void CommandExecuted(string command, object param)
        {
            var commandEvent = new PamEvent(PamEvents.CommandExecuted, StartTime);
            commandEvent.Details = command;

            PresenceAnalyticsMonitor.RecordEvent(commandEvent);
        }


        /// <summary>
        /// The two lines are joined with a newline into one Details string.
        /// </summary>
        public static void PresenceChanged(string lineOne, string lineTwo)
        {
            var presenceEvent = new PamEvent(PamEvents.PresenceChanged, StartTime);
            presenceEvent.Details = lineOne + '\n' + lineTwo;

            RecordEvent(presenceEvent);
        }

        /// <summary>
        /// Records nothing unless PAMEnabled is true and Startup has run, as with every Record
        /// method here.
        /// </summary>
        public static void MediaEvent(string mediaAssetId, UsageEventType usageEventType)
        {
            RecordEvent(new PamMediaEvent(mediaAssetId, usageEventType, StartTime));
		}

        public static void MediaRating(string mediaAssetId, UserRating userRating)
        {
			RecordEvent(new PamMediaRatingEvent(mediaAssetId, userRating, StartTime));
		}

        /// <summary>
        /// Records the unhandled exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public static void RecordUnhandledException(Exception exception, string memory)
        {
            var exceptionEvent = new PamEvent(PamEvents.Exception, StartTime);

            exceptionEvent.Details = exception + "\t" + memory;

            PresenceAnalyticsMonitor.RecordEvent(exceptionEvent);
        }
        #endregion

        /// <summary>
        /// Record a web exception for analytics.
        /// </summary>
        /// <param name="uri">Uri </param>
        public static void RecordWebException(WebException exception, Uri uri)
        {
            // The uri text is appended with no separator after the status.
            string exceptionCause = exception.Message + " " + exception.Status;

            if (null != uri)
            {
                exceptionCause += uri.OriginalString;
            }

            var webExceptionEvent = new PamEvent(PamEvents.WebException, StartTime);
            webExceptionEvent.Details = exceptionCause;
            PresenceAnalyticsMonitor.RecordEvent(webExceptionEvent);
        }

        /// <summary>
        /// GetSummary
        /// </summary>
        /// <returns></returns>
        public static string GetSummary()
        {
            // While PAMEnabled is false this returns null, and RecordEvent stores nothing.
            if (PAMEnabled)
            {
                XDocument doc = new XDocument();

                XElement root = new XElement("TorleMexUsage");
                XElement summary = new XElement("Summary");
                XElement events = new XElement("Events");
                XElement initParamsElement = new XElement("InitParams");

                // XAttribute throws on a null value, so calling this before Startup, while
                // ApplicationName is still null, throws.
                summary.Add(new XAttribute("AppName", ApplicationName));
                summary.Add(new XAttribute("AppVersion", ApplicationVersion));
                // The start time is written in XML date format (UTC), not as an offset like the
                // event times.
                summary.Add(new XAttribute("StartTime", StartTime));

                if (InitParams != null)
                {
                    foreach (var item in InitParams)
                    {
                        initParamsElement.Add(new XAttribute(item.Key, item.Value));
                    }
                }

                summary.Add(initParamsElement);

                {
                    XElement videoSize = new XElement("VideoSize");
                    {
                        XElement locale = new XElement("Locale");
                        {
                            videoSize.Add(new XAttribute("VideoWidth", VideoWidth));
                            videoSize.Add(new XAttribute("VideoHeight", VideoHeight));

                            locale.Add(new XAttribute("Region", Locale));
                            locale.Add(new XAttribute("Language", Language));
                            {
                                XElement kinect = new XElement("Kinect");

                                kinect.Add(new XAttribute("Status", KinectStatus.ToString()));
                                {
                                    // Updates is always added empty.
                                    XElement updates = new XElement("Updates");
                                    {
                                        XElement trialMode = new XElement("TrialMode");
                                        trialMode.Value = PresenceAnalyticsMonitor.IsTrialMode ? "true" : "false";

                                        summary.Add(videoSize);
                                        summary.Add(locale);
                                        summary.Add(kinect);
                                        summary.Add(trialMode);
                                        summary.Add(updates);

                                        // Enumerating a Stack yields the newest event first, so
                                        // the XML lists events in reverse order of recording.
                                        foreach (var pamEvent in PresenceAnalyticsMonitor.Events)
                                        {
                                            events.Add(pamEvent.GetXml());
                                        }

                                        root.Add(summary);
                                        root.Add(events);

                                        doc.Add(root);

                                        return doc.ToString(SaveOptions.None);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// GetBackStack
        /// </summary>
        /// <returns></returns>
        public static string GetBackStack()
        {
            // Returns one uri per line, oldest page first, or an empty string when nothing has
            // been visited.
            StringBuilder builder = new StringBuilder();
            
            // pop off a copy of our stack, need sentinal in there to protect
            // it.
            Stack<Uri> pageStack = new Stack<Uri>(PresenceAnalyticsMonitor.BackStack);

            if (pageStack.Count == 0)
            {
                return builder.ToString();
            }

            do
            {
                Uri uri = pageStack.Pop();

                // Exit if sentry is empty.
                if (null == uri)
                {
                    break;
                }

                builder.AppendLine(uri.ToString());
            }
            while (pageStack.Count > 0);

            return builder.ToString();
        }

        /// <summary>
        /// NavigationServiceNavigating
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void NavigationServiceNavigating(object sender, NavigatingCancelEventArgs e)
        {
            NavigationService service = (NavigationService)sender;
            // Fires before the navigation completes, so service.CurrentSource is still the page
            // being left. A null context means no query is appended.
            PresenceAnalyticsMonitor.RecordNavigation(e.Uri, service.CurrentSource, NavigationMode.New, null);
        }

        /// <summary>
        /// NavigationServiceNavigated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void NavigationServiceNavigated(object sender, NavigationEventArgs e)
        {
        }

        /// <summary>
        /// Events are stored only when monitoring is enabled, Startup has run and pe is not null.
        /// </summary>
        private static void RecordEvent(PamEvent pe)
        {
            if (PAMEnabled && null != pe && isStarted)
            {
                // Each Push adds to the stack, and no code here removes an entry.
                Events.Push(pe);

                if (null != pe.Details)
                {
                    // Building the details here makes details that can't be written as XML throw
                    // when the event is recorded.
                    pe.GetDetailsXml();
                }
            }
        }

        private static void KinectDeviceStatusChanged(object sender, KinectDeviceStatusChangedEventArgs e)
        {
            var statusEvent = new PamEvent(PamEvents.KinectStatusChanged, StartTime);
            statusEvent.Details = Kinect.DeviceStatus;

            PresenceAnalyticsMonitor.RecordEvent(statusEvent);
        }

        /// <summary>
        /// Joins pairs without escaping, in the dictionary's enumeration order. For {id=5, tab=x}
        /// the result is "id=5&amp;tab=x". Returns an empty string for a null or empty context.
        /// </summary>
        private static string GetNavigationQuery(NavigationContext context)
        {
            string retVal = string.Empty;
            if (null != context)
            {
                foreach (KeyValuePair<string, string> entry in context.QueryString)
                {
                    if (retVal.Length > 0)
                    {
                        retVal += '&';
                    }

                    retVal += entry.Key + '=' + entry.Value;
                }
            }
            return retVal;
        }

        private static Uri GetPageUri(Page page)
        {
            if (null != page && null != page.NavigationService)
            {
                return page.NavigationService.Source;
            }

            return null;
        }

        /// <summary>
        /// Returns the top of BackStack only when it differs from the service's current source, and
        /// pushes that source in the same case. Returns null when BackStack is empty, so the first
        /// page is never pushed here.
        /// </summary>
        private static Uri GetLastPageUri(NavigationService service)
        {
            Uri fromUri = null;
            if (null != service)
            {
                Uri targetUri = service.Source;

                // Don't stack duplicates, prevents looping.
                if (BackStack.Count > 0 && BackStack.Peek() != targetUri)
                {
                    if (null != BackStack.Peek())
                    {
                        fromUri = BackStack.Peek();
                    }

                    BackStack.Push(targetUri);
                }
            }

            return fromUri;
        }

        /// <summary>
        /// Gets the page.
        /// </summary>
        /// <param name="from">The from.</param>
        /// <returns></returns>
        private static Page GetPage(FrameworkElement from)
        {
            Page page = null;
            // The cast throws if an ancestor is not a FrameworkElement.
            for (FrameworkElement fe = (FrameworkElement)from.Parent; fe != null; fe = (FrameworkElement)fe.Parent)
            {
                page = fe as Page;
                if (null != page)
                {
                    break;
                }
            }

            return page;
        }
    }
}
