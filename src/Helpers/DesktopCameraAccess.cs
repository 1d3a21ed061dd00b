using Microsoft.Win32;

namespace SalonManagement.Helpers;

/// <summary>
/// Windows' camera privacy switches for the signed-in user: camera access, and camera access for
/// desktop (non-packaged) programs such as this one, are set to Allow.
/// </summary>
public static class DesktopCameraAccess
{
    private const string ConsentKey =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

    public static bool TryEnableForThisApp(out string message)
    {
        try
        {
            foreach (var path in new[] { ConsentKey, ConsentKey + @"\NonPackaged" })
            {
                using var key = Registry.CurrentUser.CreateSubKey(path, writable: true);
                key.SetValue("Value", "Allow", RegistryValueKind.String);
            }

            message = "Camera access was allowed for this app. Tap Retry.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Could not allow camera access: " + ex.Message +
                      " Turn on Settings > Privacy > Camera > Let desktop apps access your camera.";
            return false;
        }
    }
}
