/*
 * Builds the app's flyout menu and reacts to taps on it. The constructor registers detail-page
 * routes with Shell routing, fills MenuSections with grouped navigation entries, removes the
 * entries the current session may not open, and then binds the shell to itself so the flyout
 * template can read MenuSections. Tap handlers find the data item behind the tapped element, then
 * either toggle a section open or closed, or navigate and close the flyout.
 */
using ZENVIRIX.MAUIMobile.Services;
using ZENVIRIX.MAUIMobile.Views;
using System.Collections.ObjectModel;

namespace ZENVIRIX.MAUIMobile
{
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Getter-only observable collection, so removals made later in ApplyRoles raise change
        /// notifications to any bound flyout view.
        /// </summary>
        public ObservableCollection<FlyoutSection> MenuSections { get; } = new();

        public AppShell()
        {
            InitializeComponent();

            // Registering each page type by its class name lets the relative segment in routes
            // such as "//StartPage/SpraySetupPage" resolve to a page that is pushed above
            // StartPage.
            Routing.RegisterRoute(nameof(FruitDetectionPage), typeof(FruitDetectionPage));
            Routing.RegisterRoute(nameof(SpraySetupPage), typeof(SpraySetupPage));
            Routing.RegisterRoute(nameof(SprayAssistantPage), typeof(SprayAssistantPage));
            Routing.RegisterRoute(nameof(FinishSprayFieldPage), typeof(FinishSprayFieldPage));
            Routing.RegisterRoute(nameof(ScoutingAssistantPage), typeof(ScoutingAssistantPage));
            Routing.RegisterRoute(nameof(ScoutingRecordEntryPage), typeof(ScoutingRecordEntryPage));
            Routing.RegisterRoute(nameof(MoistureCapturePage), typeof(MoistureCapturePage));
            Routing.RegisterRoute(nameof(FuelAssistantPage), typeof(FuelAssistantPage));
            Routing.RegisterRoute(nameof(FieldIrrigationAssistantPage), typeof(FieldIrrigationAssistantPage));
            Routing.RegisterRoute(nameof(PumpHouseFertigationAssistantPage), typeof(PumpHouseFertigationAssistantPage));
            Routing.RegisterRoute(nameof(PumpHouseOverviewPage), typeof(PumpHouseOverviewPage));
            Routing.RegisterRoute(nameof(FieldWorkAssistantPage), typeof(FieldWorkAssistantPage));
            Routing.RegisterRoute(nameof(AlarmsPage), typeof(AlarmsPage));
            Routing.RegisterRoute(nameof(StationViewPage), typeof(StationViewPage));
            Routing.RegisterRoute(nameof(WeatherPage), typeof(WeatherPage));

            MenuSections.Add(new FlyoutSection
            {
                Title = "Time & Attendance",
                Icon  = "\uE8B5",
                IsExpanded = false,
                Items =
                {
                    new FlyoutNavItem { Title = "User Enrollment", Route = "//EmployeeEnrollmentPage" },
                    new FlyoutNavItem { Title = "Clock In / Out", Route  = "//ClockPage" },
                }
            });

            // Each nameof produces the bare class name, so the Spray entry's route becomes
            // "//StartPage/SpraySetupPage", matching the name registered above.
            MenuSections.Add(new FlyoutSection
            {
                Title = "Assistants",
                Icon  = "\uE869",
                IsExpanded = false,
                Items =
                {
                    new FlyoutNavItem { Title = "Spray",                 Route = $"//StartPage/{nameof(SpraySetupPage)}" },
                    new FlyoutNavItem { Title = "Scouting",              Route = $"//StartPage/{nameof(ScoutingAssistantPage)}" },
                    new FlyoutNavItem { Title = "Fuel",                  Route = $"//StartPage/{nameof(FuelAssistantPage)}" },
                    new FlyoutNavItem { Title = "Pump House Overview",   Route = $"//StartPage/{nameof(PumpHouseOverviewPage)}" },
                    new FlyoutNavItem { Title = "Field Irrigation",      Route = $"//StartPage/{nameof(FieldIrrigationAssistantPage)}" },
                    new FlyoutNavItem { Title = "Pump House Fertigation", Route = $"//StartPage/{nameof(PumpHouseFertigationAssistantPage)}" },
                    new FlyoutNavItem { Title = "Field Work",            Route = $"//StartPage/{nameof(FieldWorkAssistantPage)}" },
                }
            });

            MenuSections.Add(new FlyoutSection
            {
                Title = "Monitoring",
                Icon  = "\uE7F4",
                IsExpanded = false,
                Items =
                {
                    new FlyoutNavItem { Title = "Alarms",   Route = $"//StartPage/{nameof(AlarmsPage)}" },
                    new FlyoutNavItem { Title = "Stations", Route = $"//StartPage/{nameof(StationViewPage)}" },
                    new FlyoutNavItem { Title = "Weather",  Route = $"//StartPage/{nameof(WeatherPage)}" },
                }
            });

            MenuSections.Add(new FlyoutSection
            {
                Title = "Activities",
                Icon  = "\uE85D",
                IsExpanded = false,
                Items =
                {
                    new FlyoutNavItem { Title = "Moisture Capture",  Route = $"//StartPage/{nameof(MoistureCapturePage)}" },
                    new FlyoutNavItem { Title = "Fruit Detection", Route = $"//StartPage/{nameof(FruitDetectionPage)}" },
                }
            });

            // Runs only after every section has been added, so the permission filter sees the full
            // menu before the flyout is bound to it.
            ApplyRoles();

            // The shell is its own binding source, which is how XAML bindings to MenuSections
            // resolve.
            BindingContext = this;
        }

        private void ApplyRoles()
        {
            // When there is no current platform application or the session service cannot be
            // resolved, the method returns early and every menu entry stays visible.
            var session = IPlatformApplication.Current?.Services.GetService<FarmSyncSessionService>();
            if (session == null) return;

            // Iterates over a snapshot because removing a section from MenuSections while
            // enumerating it directly would throw.
            foreach (var section in MenuSections.ToList())
            {
                // Drops each item whose route CanOpen rejects for this session. A section left
                // with no items is removed, so if all three Monitoring routes are rejected, the
                // Monitoring header disappears too.
                section.Items.RemoveAll(i => !AppPermissions.CanOpen(session, i.Route));
                if (section.Items.Count == 0)
                    MenuSections.Remove(section);
            }
        }

        // ---- Tap handlers ----

        private async void OnHomeTapped(object sender, EventArgs e)
        {
            // An absolute route to StartPage, used by the home entry.
            await NavigateToAsync("//StartPage");
        }

        private async void OnNavItemTapped(object sender, EventArgs e)
        {
            // Taps whose context is not a FlyoutNavItem are ignored.
            if (ContextOf(sender) is FlyoutNavItem item)
                await NavigateToAsync(item.Route);
        }

        private void OnGroupHeaderTapped(object sender, EventArgs e)
        {
            // Flips IsExpanded on the tapped section header; taps whose context is not a
            // FlyoutSection do nothing.
            if (ContextOf(sender) is FlyoutSection group)
                group.IsExpanded = !group.IsExpanded;
        }

        private static object ContextOf(object sender)
        {
            // Use the sender's own BindingContext when set; otherwise fall back to the parent's.
            if (sender is BindableObject b && b.BindingContext != null)
                return b.BindingContext;
            // Returns null when the sender is not an Element or has no parent, so the handlers'
            // type checks fail and nothing happens.
            return (sender as Element)?.Parent?.BindingContext;
        }

        private static async Task NavigateToAsync(string route)
        {
            // A null or blank route is ignored and the flyout stays open.
            if (string.IsNullOrWhiteSpace(route)) return;
            await Shell.Current.GoToAsync(route);
            // The flyout closes only after GoToAsync finishes; if navigation throws, this line is
            // never reached and the flyout stays open.
            Shell.Current.FlyoutIsPresented = false;
        }
    }
}
