/*
 * Classifies how the app is distributed: unpackaged, Store or sideloaded.
 */
using System.Net.Http;
using System.Text.Json;
using Windows.Management.Deployment;

namespace SalonManagement.Services.AppUpdates;

public enum AppDistributionKind
{
    Unpackaged,
    Store,
    Sideload
}
