/*
 * Menu page whose two click handlers navigate through Shell to the enrollment page and the clock
 * page, using each page's type name as the route string.
 */
using Microsoft.Maui.Controls;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class TimeAttendanceMenuPage : ContentPage
{
    public TimeAttendanceMenuPage()
    {
        InitializeComponent();
    }

    private async void OnEnrollmentClicked(object? sender, System.EventArgs e)
        => await Shell.Current.GoToAsync(nameof(EmployeeEnrollmentPage));

    private async void OnClockClicked(object? sender, System.EventArgs e)
        => await Shell.Current.GoToAsync(nameof(ClockPage));
}
