/*
 * Keeps one WASAPI recorder running on the default endpoint and passes each data packet on as
 * float samples through the Bloque event. The recorder is either normal capture under the
 * communications role or loopback of the render endpoint under the multimedia role. Empezar mounts
 * the recorder and sets up three triggers: endpoint notifications grouped by a one-shot timer, a
 * periodic timer, and the recorder stopping on its own. The first two lead to Revisar and the
 * third to Remontar through Parada. A failed mount sets a one-second retry instead. The recorder,
 * the mounted id and format, the timers and _encendida are changed under _cerrojo, and Montar and
 * each trigger check _encendida, so nothing is mounted again after Parar.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using JalsaTor.Nucleo;

namespace JalsaTor.Captura;

/// <summary>
/// Audio capturado por WASAPI. El micrófono y el sonido del sistema comparten el motor: uno es
/// captura normal del aparato por omisión y el otro repite lo que se envía a los altavoces
/// (bucle de captura, loopback).
/// Se mantiene montada mientras la grabación está activa y se vuelve a montar sola si el aparato
/// desaparece o cambia de formato, que es lo que ocurre al desconectar los auriculares a media
/// grabación.
/// </summary>
public sealed class FuenteWasapi : IFuenteAudio
{
    /// <summary>
    /// Buffer length in milliseconds handed to the builder on each mount.
    /// </summary>
    private const int PeriodoMilisegundos = 100;
    /// <summary>
    /// Task name given to the builder for the MMCSS priority of the capture thread.
    /// </summary>
    private const string PrioridadAudio = "Audio";

    /// <summary>
    /// True for loopback of the system output; it selects the flow, the role and the loopback
    /// option in Montar.
    /// </summary>
    private readonly bool _bucle;
    private readonly Lock _cerrojo = new();
    private MMDeviceEnumerator? _enumerador;
    private MMDeviceNotificationClient? _avisos;
    /// <summary>
    /// The running recorder, or null while nothing is mounted; Parada and the retry timer compare
    /// against it.
    /// </summary>
    private WasapiRecorder? _captura;
    private string? _idMontado;
    /// <summary>
    /// Id and format of the mounted endpoint, reset by Desmontar; Revisar compares them with the
    /// current default.
    /// </summary>
    private FormatoAudio? _formatoMontado;
    /// <summary>
    /// One-shot timer set when a mount fails; Reintentar replaces it, so at most one retry is
    /// pending.
    /// </summary>
    private Timer? _reintento;
    private Timer? _repaso;
    /// <summary>
    /// Non-null while a grouped revision is waiting, which is how ProgramarRevision knows one is
    /// already scheduled.
    /// </summary>
    private Timer? _revisionPendiente;
    private bool _encendida;

    public event BloqueAudio? Bloque;

    public FuenteWasapi(bool bucle) =>
        this._bucle = bucle;

    /// Nombre del aparato que está capturando ahora mismo.
    public string? Aparato { get; private set; }

    private string Nombre => this._bucle ? "sistema" : "mic";

    private DataFlow Flujo => this._bucle ? DataFlow.Render : DataFlow.Capture;

    /// <summary>
    /// The microphone follows the communications default, while loopback follows the multimedia
    /// default output.
    /// </summary>
    private Role Rol => this._bucle ? Role.Multimedia : Role.Communications;

    /// Empieza a capturar y a vigilar los cambios del aparato.
    public void Empezar()
    {
        using var s = this._cerrojo.EnterScope();
        // A second Empezar while running is ignored, so the enumerator and timers are not created
        // twice.
        if (this._encendida)
            return;
        this._encendida = true;
        this._enumerador = new MMDeviceEnumerator();
        this._avisos = this._enumerador.CreateNotificationClient(false);
        this._avisos.DefaultDeviceChanged += (_, e) =>
        {
            if (e.Flow == this.Flujo && e.Role == this.Rol)
                this.ProgramarRevision();
        };
        this._avisos.PropertyValueChanged += (_, e) =>
        {
            // Only the property set id is compared, so any property in the same set schedules a
            // revision, not just the device format.
            if (e.PropertyKey.formatId == PropertyKeys.PKEY_AudioEngine_DeviceFormat.formatId)
                this.ProgramarRevision();
        };
        // Any device state change triggers a check, whatever device or flow it concerns.
        this._avisos.DeviceStateChanged += (_, _) => this.ProgramarRevision();
        this.Montar();
        // Besides notifications, a check runs every 5 seconds, the first 5 seconds after start.
        this._repaso = new Timer(_ => this.Revisar(), null, Revision, Revision);
    }

    public void Parar()
    {
        using var s = this._cerrojo.EnterScope();
        // Cleared first, so timer or pool callbacks already running return at their _encendida
        // check instead of mounting again.
        this._encendida = false;
        this._reintento?.Dispose();
        this._reintento = null;
        this._repaso?.Dispose();
        this._repaso = null;
        this._revisionPendiente?.Dispose();
        this._revisionPendiente = null;
        this.Desmontar();
        this._avisos?.Dispose();
        this._avisos = null;
        this._enumerador?.Dispose();
        this._enumerador = null;
    }

    public void Dispose()
    {
        this.Parar();
    }

    private void Montar()
    {
        // Every caller holds _cerrojo; after Parar the enumerator is null and this returns.
        if (!this._encendida || this._enumerador is null)
        
            return;
        WasapiRecorder? nuevo = null;
        try
        {
            if (!this._enumerador.TryGetDefaultAudioEndpoint(this.Flujo, this.Rol, out var aparato))
            {
                Registro.Escribir($"{this.Nombre}: sin aparato, se reintenta");
                    // With no default endpoint, mounting is tried again in one second rather than
                    // failing.
                    this.Reintentar();
                return;
            }

            var constructor = new WasapiRecorderBuilder()
                .WithDevice(aparato)
                .WithSharedMode()
                .WithEventSync()
                .WithBufferLength(PeriodoMilisegundos)
                .WithMmcssThreadPriority(PrioridadAudio);
            if (this._bucle)
            
                constructor = constructor.WithLoopbackCapture();

            nuevo = constructor.Build();
            var f = nuevo.WaveFormat;
            var formato = new FormatoAudio(f.SampleRate, f.Channels);
            // An unusable format is turned into an exception so the catch below disposes the
            // recorder and schedules a retry.
            if (formato.Valido is false)
            {
                throw new InvalidOperationException($"formato {formato}");
            }

            // Keeps this recorder's identity for its stop handler, so Parada can ignore stops from
            // recorders already replaced.
            var actual = nuevo;
            // Each mount gets its own sample array and failure counter, both starting fresh after
            // a remount.
            var buffer = new Almacen();
            nuevo.DataAvailable += (datos, banderas, _, _) => this.Datos(f, formato, datos,
                banderas.HasFlag(AudioClientBufferFlags.Silent), buffer);
            nuevo.RecordingStopped += (_, e) => this.Parada(actual, e.Exception);
            nuevo.StartRecording();
            this._captura = nuevo;
                this._idMontado = aparato.ID; this._formatoMontado = formato;
                this.Aparato = aparato.FriendlyName;
            Registro.Escribir(
                $"{this.Nombre}: {this.Aparato}, {f.SampleRate} Hz, {f.Channels} canales, {f.BitsPerSample} bits, {f.Encoding}");
        }
        catch (Exception exc)
        {
            Registro.Escribir(
                $"{this.Nombre}: no se pudo montar {exc.GetType().Name} {exc.HResult:X8}");
            // If the failure came after _captura was set, Desmontar below disposes it, so it is
            // not disposed twice here.
            if (nuevo is not null && nuevo != this._captura)
            {
                try { nuevo.Dispose(); }
                catch (Exception) { /* no montada*/ }
            }

            this.Desmontar();
            this.Reintentar();
        }
    }

    private void Parada(WasapiRecorder captura, Exception? error)
    {
        // The handling runs on a pool thread and takes the lock there, outside the recorder's stop
        // event.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            using var _scope = this._cerrojo.EnterScope();
            // Desmontar clears _captura before calling StopRecording, so the stop it causes fails
            // this check and does not start a remount.
            if (!this._encendida || captura != this._captura)
            
                return; // ya se ha montado otra
            Registro.Escribir(this.Nombre + ": " + Remonte.Motivo(error?.HResult ?? 0));
            this.Remontar("captura parada");
        });
    }

    /// Agrupa los avisos seguidos del sistema en una sola revisión.
    private void ProgramarRevision()
    {
        using var s = this._cerrojo.EnterScope();
        // While a revision is pending, further notifications are absorbed: a burst within 300 ms
        // gives one check.
        if (!this._encendida || this._revisionPendiente is not null)
            return;
        this._revisionPendiente = new Timer(_ =>
        {
            using (this._cerrojo.EnterScope())
            {
                // Cleared before Revisar runs, so notifications arriving during the check schedule
                // a new one.
                this._revisionPendiente?.Dispose();
                this._revisionPendiente = null;
            }

            this.Revisar();
        }, null, Agrupar, Timeout.InfiniteTimeSpan);
    }

    /// Compara el aparato por omisión y su formato con lo montado y vuelve a montar si hace falta.
    private void Revisar()
    {
        using var s = this._cerrojo.EnterScope();
        if (!this._encendida || this._enumerador is null)
            return;
        try
        {
            string? id = null;
            FormatoAudio? formato = null;
            // With no default endpoint both id and formato stay null; if only the audio client
            // fails, id is set and formato stays null.
            if (this._enumerador.TryGetDefaultAudioEndpoint(this.Flujo, this.Rol, out var aparato))
            {
                using (aparato)
                {
                    id = aparato.ID;
                    try
                    {
                        using var cliente = aparato.CreateAudioClient();
                        var mezcla = cliente.MixFormat;
                        formato = new FormatoAudio(mezcla.SampleRate, mezcla.Channels);
                    }
                    catch (Exception exc) when (exc is COMException or InvalidOperationException)
                    {
                    }
                }
            }

            if (Remonte.Debe(this._captura is not null, this._idMontado, id, this._formatoMontado, formato))
            {
                // Log reason: nothing mounted first, then a different default id, otherwise the
                // old and new format.
                var motivo = this._captura is null ? "no montada"
                    : id != this._idMontado ? "aparato por defecto"
                    : $"formato {this._formatoMontado} -> {formato}";
                this.Remontar(motivo);
            }
        }
        catch (Exception exc)
        {
            // Logged and swallowed because Revisar runs on timer threads, where an unhandled
            // exception would end the process.
            Registro.Escribir($"{this.Nombre}: revisión fallida {exc.GetType().Name} {exc.HResult:X8}");
        }
    }

    private void Remontar(string motivo)
    {
        Registro.Escribir(this.Nombre + ": se vuelve a montar (" + motivo + ")");
        this.Desmontar();
        this.Montar();
    }

    private void Reintentar()
    {
        this._reintento?.Dispose();
        this._reintento = new Timer(_ =>
        {
            using var s = this._cerrojo.EnterScope();
            // Does nothing if Parar ran or another path mounted a recorder in the meantime.
            if (this._encendida && this._captura is null)
                this.Montar();
        }, null, TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
    }

    private void Desmontar()
    {
        var captura = this._captura;
        this._captura = null;
        this._idMontado = null;
        this._formatoMontado = null;
        this.Aparato = null;
        if (captura is null)
            return;
        // Stop and dispose failures are ignored, because the recorder is discarded either way.
        try { captura.StopRecording(); }
        catch (Exception) { }
        try { captura.Dispose(); }
        catch (Exception) { }
    }

    private void Datos(WaveFormat f, FormatoAudio formato, ReadOnlySpan<byte> bytes, bool silencio,
        Almacen buffer)
    {
        // Float when the encoding is IEEE float directly or through an extensible subformat.
        var flotante = f.Encoding == WaveFormatEncoding.IeeeFloat ||
            (f is WaveFormatExtensible ext && ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        try
        {
            // The array is passed by ref so the converter can replace it, and the replacement
            // stays in the Almacen for later packets.
            var n = ConversorMuestras.AFloat(bytes, f.BitsPerSample, flotante, silencio, ref buffer.Muestras);
            if (n == 0)
                return;

            this.Bloque?.Invoke(new ReadOnlySpan<float>(buffer.Muestras, 0, n), formato.Canales, formato.Frecuencia);
        }
        catch (Exception exc)
        {
            // Logs the first failure and every 500th after it: counts 0, 500 and 1000 before the
            // increment match failures 1, 501 and 1001.
            if (buffer.Fallos++ % 500 == 0)
            
                Registro.Escribir($"{this.Nombre}: bloque perdido ({buffer.Fallos}) " +
                    $"{exc.GetType().Name}: {exc.Message}");
        }
    }

    private static readonly TimeSpan Revision = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Grouping window for bursts of notifications.
    /// </summary>
    private static readonly TimeSpan Agrupar = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Mutable holder captured by one recorder's DataAvailable handler, so the reused array and
    /// failure count last across its packets.
    /// </summary>
    private sealed class Almacen
    {
        public float[] Muestras = Array.Empty<float>();
        public int Fallos;
    }
}
