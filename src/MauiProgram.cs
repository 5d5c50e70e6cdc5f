using Camera.MAUI;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace ZENVIRIX.MAUIMobile;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        SQLitePCL.Batteries_V2.Init();

        var builder = MauiApp.CreateBuilder();

        builder
            .UseMauiApp<App>()
            .UseMauiCameraView()
            .UseSkiaSharp()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("MaterialIcons.ttf", "MaterialIcons");
            });

        builder.Services.AddSingleton<Services.YoloDetector>();
        builder.Services.AddSingleton<Services.Tracker>();
        builder.Services.AddSingleton<Services.TreeCounter>();
        builder.Services.AddSingleton<ViewModels.FruitDetectionViewModel>();
        builder.Services.AddSingleton<Views.FruitDetectionPage>();

        // FarmSync API client.
        builder.Services.AddSingleton<Services.FarmSyncApiClient>(_ =>
            new Services.FarmSyncApiClient(CreateFarmSyncHttpClient()));

        // FarmSync session state service
        builder.Services.AddSingleton<Services.FarmSyncSessionService>();

        // FarmSync data service
        builder.Services.AddSingleton<Services.FarmSyncDataService>();

        // Spray GPS rig tracker
        builder.Services.AddSingleton<Services.SprayGpsService>();

        // Local data store + background sync
        builder.Services.AddSingleton<Services.LocalDataStore>();
        builder.Services.AddSingleton<Services.PhotoSyncService>();
        builder.Services.AddSingleton<Services.AutoSyncService>();

        // FarmSync pages
        builder.Services.AddSingleton<Views.StartPage>();
        builder.Services.AddTransient<Views.LoginPage>();

        // Spray sync service
        builder.Services.AddSingleton<Services.FarmSyncSpraySyncService>();
        builder.Services.AddSingleton<Services.ISpraySyncService>(sp =>
            sp.GetRequiredService<Services.FarmSyncSpraySyncService>());

        // Spray Assistant module
        builder.Services.AddSingleton<ViewModels.SprayAssistantViewModel>();
        builder.Services.AddSingleton<Views.SpraySetupPage>();
        builder.Services.AddTransient<Views.SprayAssistantPage>();

        // End Field Spray page
        builder.Services.AddTransient<Views.FinishSprayFieldPage>();

        // Scouting Assistant module
        builder.Services.AddSingleton<Services.ScoutingDataService>();
        builder.Services.AddSingleton<Services.ScoutingSyncService>();
        // Avocado damage-detection model
        builder.Services.AddSingleton<Services.AvocadoDamageClassifier>();
        builder.Services.AddSingleton<ViewModels.ScoutingAssistantViewModel>();
        builder.Services.AddSingleton<Views.ScoutingAssistantPage>();
        builder.Services.AddTransient<Views.ScoutingRecordEntryPage>();

        // Moisture capture assistant module.
        builder.Services.AddSingleton<Services.MoistureSyncService>();
        builder.Services.AddSingleton<Views.MoistureCapturePage>();

        // Fuel Logging Assistant
        builder.Services.AddSingleton<Views.FuelAssistantPage>();

        // Irrigation (Manual Field Irrigation) module
        builder.Services.AddSingleton<Services.FieldIrrigationDataService>();
        builder.Services.AddSingleton<Views.FieldIrrigationAssistantPage>();

        // Real-time station bridge — UDP listener + SignalR client
        builder.Services.AddSingleton<Services.FarmSyncUdpListener>();
        builder.Services.AddSingleton<Services.FarmSyncSignalRClient>();

        // Pump House Fertigation module
        builder.Services.AddTransient<Views.PumpHouseFertigationAssistantPage>();
        builder.Services.AddTransient<Views.PumpHouseOverviewPage>();
        // Alarms
        builder.Services.AddSingleton<Services.AlarmMonitorService>();
        builder.Services.AddTransient<Views.AlarmsPage>();
        // Station view
        builder.Services.AddTransient<Views.StationViewPage>();
        // Weather
        builder.Services.AddTransient<Views.WeatherPage>();

        // Field Work Assistant module
        builder.Services.AddSingleton<Services.FieldWorkDataService>();
        builder.Services.AddSingleton<Services.FieldWorkSyncService>();
        builder.Services.AddSingleton<ViewModels.FieldWorkAssistantViewModel>();
        builder.Services.AddSingleton<Views.FieldWorkAssistantPage>();

        // Biometric Time Attendance
        builder.Services.AddSingleton<Services.FaceRecognitionService>();
        builder.Services.AddSingleton<Services.TimeAttendanceDataService>();
        builder.Services.AddTransient<Views.EmployeeEnrollmentPage>();
        builder.Services.AddTransient<Views.ClockPage>();

        // Kiosk service
        builder.Services.AddSingleton<Services.KioskService>();

        return builder.Build();
    }

    /// <summary>
    /// Build the HttpClient used by FarmSyncApiClient.
    /// </summary>
    private static HttpClient CreateFarmSyncHttpClient()
    {
#if ANDROID
        var handler = new Xamarin.Android.Net.AndroidMessageHandler
        {
            AllowAutoRedirect = false,
        };
        var client = new HttpClient(handler);
#else
        var client = new HttpClient();
#endif
        return client;
    }
}
