/*
 * Stand-in for the WinRT notification listener (Windows.UI.Notifications.Management) and the
 * notification types it returns. The notification centre is a JSON file named by the environment
 * variable CODEXLED_NOTIFICATIONS: an array of {"Id", "AppUserModelId", "DisplayName",
 * "CreationTime"}. Access is Allowed only while that variable names an existing file.
 */
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.UI.Notifications;

namespace Windows.UI.Notifications
{
    [Flags]
    public enum NotificationKinds : uint { Unknown = 0, Toast = 1 }

    public sealed class UserNotification
    {
        public uint Id { get; init; }
        public DateTimeOffset CreationTime { get; init; }
        public AppInfo AppInfo { get; init; } = new();
    }
}

namespace Windows.ApplicationModel
{
    public sealed class AppInfo
    {
        public string AppUserModelId { get; init; } = "";
        public AppDisplayInfo DisplayInfo { get; init; } = new();
    }

    public sealed class AppDisplayInfo
    {
        public string DisplayName { get; init; } = "";
    }
}

namespace Windows.UI.Notifications.Management
{
    public enum UserNotificationListenerAccessStatus { Unspecified = 0, Allowed = 1, Denied = 2 }

    public sealed class UserNotificationListener
    {
        public static UserNotificationListener Current { get; } = new();
        private static string? Centre => Environment.GetEnvironmentVariable("CODEXLED_NOTIFICATIONS");

        public UserNotificationListenerAccessStatus GetAccessStatus() =>
            File.Exists(Centre) ? UserNotificationListenerAccessStatus.Allowed : UserNotificationListenerAccessStatus.Denied;

        /// <summary>
        /// Unlike Windows, which may ask the user for permission here, this stub only reports the
        /// current status.
        /// </summary>
        public Task<UserNotificationListenerAccessStatus> RequestAccessAsync() => Task.FromResult(GetAccessStatus());

        /// <summary>
        /// Unlike Windows, which returns only notifications of the requested kinds, this stub
        /// ignores the kinds argument and returns every entry in the file.
        /// </summary>
        public async Task<IReadOnlyList<UserNotification>> GetNotificationsAsync(NotificationKinds kinds)
        {
            if (GetAccessStatus() != UserNotificationListenerAccessStatus.Allowed) throw new UnauthorizedAccessException("Sin acceso a notificaciones");
            var entries = JsonSerializer.Deserialize<List<Toast>>(await File.ReadAllTextAsync(Centre!), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            return entries.Select(t => new UserNotification
            {
                Id = t.Id, CreationTime = t.CreationTime,
                AppInfo = new() { AppUserModelId = t.AppUserModelId, DisplayInfo = new() { DisplayName = t.DisplayName } }
            }).ToList();
        }

        private sealed record Toast(uint Id, string AppUserModelId, string DisplayName, DateTimeOffset CreationTime);
    }
}
