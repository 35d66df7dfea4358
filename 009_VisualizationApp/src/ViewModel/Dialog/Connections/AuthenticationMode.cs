namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// How a user authenticates at a controller.
    /// </summary>
    internal enum AuthenticationMode
    {
        UserCode,
        UserAndPassword,
        LicenseFile,
        ApplicationLicense,
        PermissionChange
    }
}
