/*
 * Sets up and shows system notifications, turning a click on one into a call to the alPulsar
 * callback. Iniciar attaches the click handler, registers, and also handles a launch that came
 * from a notification. Both paths pass a copy of the arguments to Avisos.ReunionDe. Mostrar works
 * only after Iniciar has fully succeeded.
 */
using System;
using System.Collections.Generic;
using JalsaTor.Nucleo;
using Windows.Foundation;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace JalsaTor.App;

// Los avisos: el sistema operativo los dibuja y el Windows de
// JalsaTor es de sobra para atenderlos.
internal sealed class Notificaciones
{
    private readonly Action<Guid?> alPulsar;
    private bool listas;

    public Notificaciones(Action<Guid?> alPulsar) => this.alPulsar = alPulsar;

    public void Iniciar()
    {
        try
        {
            if (!AppNotificationManager.IsSupported()) return;
            // The handler is attached before Register, as the notification manager expects.
            AppNotificationManager.Default.NotificationInvoked +=
                (_, e) => alPulsar(Avisos.ReunionDe(Copia(e.Arguments)));
            AppNotificationManager.Default.Register();
            // Set only after Register returns, so any earlier failure leaves it false and makes
            // Mostrar throw.
            listas = true;

            // El arranque por la propia notificación: la actividad con la que
            // se lanzó el Windows ya lee la pulsación.
            var args = AppInstance.GetCurrent().GetActivatedEventArgs();
            if (args?.Kind == ExtendedActivationKind.AppNotification
                && args.Data is AppNotificationActivatedEventArgs toast)
                alPulsar(Avisos.ReunionDe(Copia(toast.Arguments)));
        }
        catch (Exception e) { Registro.Escribir($"notificaciones sin iniciar: {e.GetType().Name}: {e.Message}"); }
    }

    public void Mostrar(Aviso aviso)
    {
        if (!listas) throw new InvalidOperationException("notificaciones sin iniciar");
        var toast = new AppNotificationBuilder()
            .AddText(aviso.Titulo)
            .AddText(aviso.Texto)
            .SetTag(aviso.Id[..Math.Min(aviso.Id.Length, 64)]);
        // The argument is added only when Reunion has a value.
        if (aviso.Reunion is { } id) toast.AddArgument("reunion", id.ToString());
        AppNotificationManager.Default.Show(toast.BuildNotification());
    }

    private static Dictionary<string, string> Copia(IDictionary<string, string> d)
        => new(d);
}
