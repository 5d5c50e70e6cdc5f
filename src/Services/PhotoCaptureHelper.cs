using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace ZENVIRIX.MAUIMobile.Services;

public static class PhotoCaptureHelper {
    // Takes a capture if the device has a camera; falls back to the gallery
    // picker otherwise. Copies the picked/captured image from its temp location
    // to a permanent app-data path so it survives however long the upload retry
    // queue takes to flush.
    public static async Task<(string FilePath, string FileName)?> CapturePhotoAsync(string subFolder) {
        try {
            // Without a camera, the gallery picker is offered so a photo can still be attached.
            FileResult? photo = MediaPicker.Default.IsCaptureSupported
                ? await MediaPicker.Default.CapturePhotoAsync()
                : await MediaPicker.Default.PickPhotoAsync();

            // A cancelled capture or pick yields null, which the caller treats the same as a
            // failure.
            if (photo is null) return null;

            string dir = Path.Combine(FileSystem.AppDataDirectory, subFolder);
            Directory.CreateDirectory(dir);
            // A GUID in "N" format gives 32 hex characters with no hyphens, so each saved file
            // gets a fresh name and never overwrites an earlier queued photo.
            string fileName = $"{Guid.NewGuid():N}.jpg";
            string localPath = Path.Combine(dir, fileName);

            // Both streams are disposed before returning, so the file is fully written before its
            // path is queued.
            await using Stream source = await photo.OpenReadAsync();
            await using var dest = File.Create(localPath);
            await source.CopyToAsync(dest);

            return (localPath, fileName);
        } catch {
            // Permission denied, capture cancelled via some other OS path, etc.
            // Treated the same as the user picking nothing.
            return null;
        }
    }
}
