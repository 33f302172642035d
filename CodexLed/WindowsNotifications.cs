/*
 * Wraps the WinRT user notification listener. RequestAccess asks Windows for permission, and Read
 * lists the toast notifications now in the notification centre as NoticeSource records. Both
 * methods update Allowed and a Spanish Status text for display, and they log failures and report
 * them through Status instead of throwing.
 */
using Windows.UI.Notifications.Management;
using Windows.UI.Notifications;

namespace CodexLed;

public sealed record NoticeSource(string AppId, string App, uint Id, DateTimeOffset Created);

public sealed class WindowsNotifications
{
    public bool Allowed { get; private set; }
    public string Status { get; private set; } = "Sin activar";

    public async Task<bool> RequestAccess()
    {
        try
        {
            var access = await UserNotificationListener.Current.RequestAccessAsync();
            Allowed = access == UserNotificationListenerAccessStatus.Allowed;
            Status = Allowed ? "Acceso concedido por Windows" : "Windows no ha concedido acceso a notificaciones";
        } catch (Exception ex) { Allowed = false; Status = "Windows requiere instalar la aplicación con identidad de paquete para esta función"; Paths.Log("Notification permission", ex); }
        return Allowed;
    }

    public async Task<List<NoticeSource>> Read()
    {
        var result = new List<NoticeSource>();
        try
        {
            // Access is checked again on every read, so Allowed shows the current status even when
            // RequestAccess was never called.
            Allowed = UserNotificationListener.Current.GetAccessStatus() == UserNotificationListenerAccessStatus.Allowed;
            if (!Allowed) { Status = "Pendiente de permiso de Windows"; return result; }
            var notices = await UserNotificationListener.Current.GetNotificationsAsync(NotificationKinds.Toast);
            foreach (var n in notices)
                try { result.Add(new(n.AppInfo.AppUserModelId, n.AppInfo.DisplayInfo.DisplayName, n.Id, n.CreationTime)); } catch (Exception ex) { Paths.Log("Notification metadata", ex); }
            Status = $"Conectado a Windows · {result.Count} avisos en el centro";
        } catch (Exception ex) { Allowed = false; Status = "No se pueden consultar los avisos de Windows"; Paths.Log("Notifications read", ex); }
        return result;
    }
}
