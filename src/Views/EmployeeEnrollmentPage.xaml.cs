/*
 * Lets a user pick an employee and enrol a face template from the live camera. Every camera frame
 * is shown in the preview. If a detector is available and none is already running, the frame also
 * goes to a background face detection that draws a live box. When a capture has been requested,
 * the frame is turned into a descriptor and sent with the employee's ID; a successful enrolment
 * reloads the employee list. The rotation offset is kept in Preferences so it survives between
 * visits.
 */
using ZENVIRIX.MAUIMobile.Controls;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;
using SkiaSharp;

namespace ZENVIRIX.MAUIMobile.Views;

public partial class EmployeeEnrollmentPage : BaseContentPage
{

    /// <summary>
    /// Preferences key for the manual rotation offset, read in the constructor and written by the
    /// rotate button.
    /// </summary>
    const string CamRotationKey = "TnA.CameraRotationOffset";

    readonly TimeAttendanceDataService _data;
    readonly FaceRecognitionService _face;
    List<MobileEmployee> _employees = new();
    /// <summary>
    /// The capture button sets _captureRequested and the next frame consumes it. _busy stops a
    /// second capture from starting while one is still awaiting its descriptor or enrolment.
    /// </summary>
    bool _captureRequested, _busy;
    /// <summary>
    /// This is cleared inside a thread-pool task and read by the frame handler, so it is marked
    /// volatile.
    /// </summary>
    volatile bool _detecting;

    public EmployeeEnrollmentPage(TimeAttendanceDataService data, FaceRecognitionService face)
    {
        InitializeComponent();
        _data = data;
        _face = face;
        Camera.PreferFrontCamera = true;
        Camera.ShowDebugOverlay = false;
        Camera.MirrorPreview = true;
        Camera.AutoOrientFromExif = true;
        // Restore the user's preferred rotation offset (persisted via Preferences).
        Camera.ManualRotationOffsetDegrees = Microsoft.Maui.Storage.Preferences.Get(CamRotationKey, 0);
        Camera.FrameReady += OnFrameReady;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!_face.IsReady) StatusLabel.Text = "Face model not installed on this device - add face_embedder.onnx to the app.";
        await LoadEmployeesAsync();
    }

    async Task LoadEmployeesAsync()
    {
        _employees = await _data.GetEmployeesAsync();
        // Picker items follow the order of _employees, so Selected can index straight into the
        // list; a ✓ marks employees who already have a template.
        EmployeePicker.ItemsSource = _employees.Select(e => e.HasFaceTemplate ? $"{e.DisplayName} ✓" : e.DisplayName).ToList();
    }

    void OnEmployeeChanged(object? sender, EventArgs e)
    {
        var emp = Selected();
        EnrolledLabel.Text = emp is null ? "" :
            emp.HasFaceTemplate ? "This employee already has a face enrolled - capturing will replace it." : "No face enrolled yet.";
    }

    MobileEmployee? Selected()
    {
        var i = EmployeePicker.SelectedIndex;
        // An index outside the list, such as -1 when nothing is selected, gives null.
        return i >= 0 && i < _employees.Count ? _employees[i] : null;
    }

    void OnCaptureClicked(object? sender, EventArgs e)
    {
        if (!_face.IsReady) { StatusLabel.Text = "Face model not installed - cannot enrol."; return; }
        if (Selected() is null) { StatusLabel.Text = "Please select an employee first."; return; }
        StatusLabel.Text = "Capturing...";
        // Only a flag is set here; the descriptor is computed from the next frame that reaches
        // OnFrameReady.
        _captureRequested = true;
    }

    async void OnFrameReady(object? sender, FrameReadyEventArgs e)
    {
        Camera.DisplayJpeg(e.JpegData);
        Camera.ReportInferenceFrame();

        // Live face box for feedback - throttled to one in-flight detection so we don't queue frames.
        if (_face.HasDetector && !_detecting)
        {
            _detecting = true;
            var frame = e.JpegData;
            // Not awaited, so the preview keeps updating. Frames that arrive while a detection is
            // running skip detection instead of queueing.
            _ = Task.Run(async () =>
            {
                try
                {
                    var hit = await _face.DetectFaceBoxAsync(frame, Camera.PreviewRotationDegrees, Camera.MirrorPreview);
                    if (hit is { } h)
                    {
                        Camera.OrientedFrameSize = new SKSize(h.Width, h.Height);
                        Camera.FaceBoxOriented = h.Box;
                    }
                    else Camera.FaceBoxOriented = null;
                }
                finally { _detecting = false; }
            });
        }

        if (!_captureRequested || _busy) return;
        // The flag is cleared before the first await so that frames arriving during the async work
        // cannot start another capture for the same click.
        _captureRequested = false;
        _busy = true;
        try
        {
            var emp = Selected();
            if (emp is null) return;
            var descriptor = await _face.ComputeDescriptorAsync(e.JpegData, Camera.PreviewRotationDegrees, Camera.MirrorPreview);
            if (descriptor is null) { SetStatus("Couldn't read a face - try again, keep the face centred and well lit."); return; }
            SetStatus("Enrolling...");
            var ok = await _data.EnrollAsync(emp.EmployeeID, descriptor);
            // Reloading rebuilds the picker items, on the UI thread, so the ✓ marker shows the new
            // template.
            if (ok) { SetStatus($"Enrolled {emp.DisplayName}."); await MainThread.InvokeOnMainThreadAsync(LoadEmployeesAsync); }
            else SetStatus("Enrolment failed - check you're online and signed in.");
        }
        catch (Exception ex) { SetStatus("Error: " + ex.Message); }
        finally { _busy = false; }
    }

    // Cycle the preview orientation by 90 degrees and remember it.
    void OnRotateClicked(object? sender, EventArgs e)
    {
        // The offset steps 0, 90, 180, 270 and wraps, for example 270 + 90 = 360 % 360 = 0.
        Camera.ManualRotationOffsetDegrees = (Camera.ManualRotationOffsetDegrees + 90) % 360;
        Microsoft.Maui.Storage.Preferences.Set(CamRotationKey, Camera.ManualRotationOffsetDegrees);
    }

    /// <summary>
    /// Label updates are posted to the main thread because OnFrameReady's continuations may not run
    /// on it.
    /// </summary>
    void SetStatus(string text) => MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = text);
}
