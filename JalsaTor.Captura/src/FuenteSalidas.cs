using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using JalsaTor.Nucleo;

namespace JalsaTor.Captura;

//Todas las salidas a la vez: cada salida se captura aparte y el receptor recibe la mezcla de todas.
public sealed class FuenteSalidas : IFuenteAudio, IDisposable
{
  const int Frecuencia = 48000;
  static readonly TimeSpan Revision=TimeSpan.FromSeconds(2);
  static readonly TimeSpan Agrupar=TimeSpan.FromMilliseconds(300);
  static readonly TimeSpan Ritmo=TimeSpan.FromMilliseconds(50);
  static readonly TimeSpan VidaCorta=TimeSpan.FromSeconds(2);
  static readonly TimeSpan Espera=TimeSpan.FromSeconds(1);

  readonly Lock _cerrojo=new();
  //La mezcla de salidas va en su propio cerrojo: si compartiera el de la vida, el ritmo podría esperar a que una señal entrante se metiera en la mezcla y dejaría de marcar el paso.
  readonly Lock _cerrojoMezcla=new();
  readonly Lock _cerrojoRevision=new();
  readonly Mezclador _mezcla=new Mezclador(Frecuencia);
  readonly EleccionSalidas _eleccion=new();
  readonly Dictionary<string,Salida> _salidas=[];
  readonly Dictionary<string,TimeSpan> _noAntesDe=[];
  readonly System.Diagnostics.Stopwatch _reloj=new();

  MMDeviceEnumerator? _enumerador;
  MMDeviceNotificationClient? _avisos;
  Timer? _repaso;
  Timer? _ritmo;
  Timer? _revisionPendiente;
  int _revisionProgramada;
  volatile bool _encendida;
  bool _mezclando;
  long _sacadas;
  int _sacando;

  public event BloqueAudio? Bloque;

  /// <summary>
  /// A copy made under the lock, so callers can enumerate it while revisions change the table.
  /// </summary>
  public IReadOnlyList<string> Grabando{get{using(_cerrojo.EnterScope())return [..from s in _salidas.Values select s.Nombre];}}

  public void Empezar()
  {
    using var _=_cerrojo.EnterScope();
    if(_encendida)return;
    _encendida=true;
    // Reset so that a revision left pending from before Parar can be scheduled again after
    // restarting.
    Volatile.Write(ref _revisionProgramada,0);
    _reloj.Start();
    using(_cerrojoMezcla.EnterScope())_mezclando=true;

    //El temporizador de la revisión se crea una vez y se arma cuando hace falta: crearlo y tirarlo en cada aviso llenaba de trabajo el pool de hilos.
    _revisionPendiente=new Timer(_=>RevisionProgramada(),null,Timeout.InfiniteTimeSpan,Timeout.InfiniteTimeSpan);
    _repaso=new Timer(_=>Revisar(),null,TimeSpan.Zero,Revision);
    //El ritmo va contado en el reloj y no espaciado: el temporizador no da la misma cadencia de un sistema a otro.
    _ritmo=new Timer(_=>Mezclar(),null,Ritmo,Ritmo);
  }

  MMDeviceEnumerator? Enumerador()
  {
    if(_enumerador!=null)return _enumerador;
    //Si Windows no da el enumerador ahora, se vuelve a intentar en la siguiente revisión.
    try
    {
      _enumerador=new MMDeviceEnumerator();
      _avisos=_enumerador.CreateNotificationClient(false);
      _avisos.DefaultDeviceChanged+=(_,e)=>{if(e.Flow==DataFlow.Render)ProgramarRevision();};
      _avisos.DeviceStateChanged+=(_,_)=>ProgramarRevision();
      _avisos.DeviceAdded+=(_,_)=>ProgramarRevision();
      _avisos.DeviceRemoved+=(_,_)=>ProgramarRevision();
      _avisos.PropertyValueChanged+=(_,e)=>{if(e.PropertyKey.formatId==PropertyKeys.PKEY_AudioEngine_DeviceFormat.formatId)ProgramarRevision();};
    }
    catch(Exception error)
    {
      Registro.Escribir($"sistema: sin enumerador de Windows {error.GetType().Name} {error.HResult:X8}, se reintenta");
      try{_avisos?.Dispose();_enumerador?.Dispose();}catch{}
      _avisos=null;
      _enumerador=null;
    }
    return _enumerador;
  }

  public void Parar()
  {
    MMDeviceNotificationClient? avisos;
    MMDeviceEnumerator? enumerador;
    using(_cerrojo.EnterScope())
    {
      if(!_encendida)return;
      _encendida=false;
      using(_cerrojoMezcla.EnterScope())_mezclando=false;
      //El reloj se para con la fuente: al volver a empezar, lo sacado sigue a la par y no se debe la pausa.
      _reloj.Stop();
      // Cleared so that a later Empezar starts from a state where notices can schedule revisions
      // again.
      Volatile.Write(ref _revisionProgramada,0);
      _repaso?.Dispose();_repaso=null;
      _ritmo?.Dispose();_ritmo=null;
      _revisionPendiente?.Dispose();_revisionPendiente=null;
      foreach(var salida in _salidas.Values)Cerrar(salida);
      _salidas.Clear();
      avisos=_avisos;_avisos=null;
      enumerador=_enumerador;_enumerador=null;
    }
    //Se sueltan fuera del cerrojo.
    try{avisos?.Dispose();enumerador?.Dispose();}catch{}
  }

  public void Dispose()=>Parar();

  public void VolverAMontar(string motivo)
  {
    using(_cerrojo.EnterScope())
    {
      if(!_encendida)return;
      Registro.Escribir($"sistema: se vuelven a montar las salidas ({motivo}), todas las activas durante {EleccionSalidas.Todas.TotalMinutes:F0} min");
      // Records the switch to all outputs, timed by the stopwatch, before the current captures are
      // dropped. The revision queued below then chooses again.
      _eleccion.GrabarTodas(_reloj.Elapsed.TotalSeconds);
      foreach(var salida in _salidas.Values)Cerrar(salida);
      _salidas.Clear();
      // Back-off times are cleared so that every device can be tried at once after a remount.
      _noAntesDe.Clear();
    }
    // Waits for any revision already running instead of skipping, so the remount is never lost.
    ThreadPool.QueueUserWorkItem(_=>Revisar(true));
  }

  void Revisar(bool esperar=false)
  {
    // This check is made again under the lock, because Parar may run between here and there.
    if(!_encendida)return;
    //Cuando se espera, porque se pide un cambio de salidas, se espera a que acabe la revisión en marcha; si no, la que ya está en marcha basta.
    if(esperar)_cerrojoRevision.Enter();else if(!_cerrojoRevision.TryEnter())return;
    try
    {
    MMDeviceEnumerator? enumerador;
    using(_cerrojo.EnterScope())
    {
      if(!_encendida)return;
      enumerador=Enumerador();
    }
    if(enumerador==null)return;
    var aparatos=new Dictionary<string,MMDevice>();
    try
    {
      //Todo lo que toca a Windows va fuera del cerrojo; al cerrojo se sube solo a mirar cuáles faltan y cuáles sobran.
      string? porDefecto=null;
      List<string> suenan=[];
      Dictionary<string,FormatoAudio?> formatos=[];
      try
      {
        if(enumerador.TryGetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia,out var defecto)){porDefecto=defecto.ID;defecto.Dispose();}
        // A duplicate id is disposed straight away. The dictionary keeps the first instance only.
        foreach(var aparato in enumerador.EnumerateAudioEndPoints(DataFlow.Render,DeviceState.Active))if(!aparatos.TryAdd(aparato.ID,aparato))aparato.Dispose();
      }
      catch(Exception error){Registro.Escribir($"sistema: no se pudieron leer las salidas {error.GetType().Name} {error.HResult:X8}");return;}
      foreach(var (id,aparato) in aparatos)
      {
        if(Suena(aparato))suenan.Add(id);
        formatos[id]=FormatoDe(aparato);
      }
      using var _=_cerrojo.EnterScope();
      if(!_encendida)return;
      var escogidas=_eleccion.Elegir(porDefecto,suenan,aparatos.Keys,_reloj.Elapsed.TotalSeconds);

      foreach(var salida in _salidas.Values.ToList())
      {
        string? motivo=null;
        if(!escogidas.Contains(salida.Id)||!aparatos.ContainsKey(salida.Id))motivo="ya no suena";
        else if(formatos[salida.Id] is {} nuevo&&Remonte.Debe(true,salida.Id,salida.Id,salida.Formato,nuevo))motivo=$"formato {salida.Formato} -> {nuevo}";
        if(motivo==null)continue;
        Registro.Escribir($"sistema: se suelta {salida.Nombre} ({motivo})");
        Cerrar(salida);
        _salidas.Remove(salida.Id);
      }
      // The default output is opened first, so it gets a capture even if opening a later device
      // throws.
      foreach(var id in escogidas.OrderBy(id=>id==porDefecto?0:1))
      {
        if(_salidas.ContainsKey(id))continue;
        if(!aparatos.TryGetValue(id,out var aparato))continue;
        if(_noAntesDe.TryGetValue(id,out var espera)&&_reloj.Elapsed<espera)continue;
        // A device that was opened successfully is taken out of the table so the finally block
        // does not dispose the MMDevice the capture now uses.
        if(Abrir(aparato,id==porDefecto))aparatos.Remove(id);
      }
    }
    catch(Exception error)
    {
      //Si la revisión falla entera, sigue viva y vuelve a mirar en la siguiente vuelta.
      Registro.Escribir($"sistema: revisión fallida {error.GetType().Name} {error.HResult:X8}");
    }
    finally
    {
      // Every enumerated MMDevice not handed to a capture is released here, even when the revision
      // returns early.
      foreach(var aparato in aparatos.Values)try{aparato.Dispose();}catch{}
    }
    }
    finally{_cerrojoRevision.Exit();}
  }

  //Suena si tiene alguna sesión activa de otro proceso: así no se abre una captura inútil para cada aparato de sonido del sistema.
  static bool Suena(MMDevice aparato)
  {
    try
    {
      var sesiones=aparato.AudioSessionManager;
      sesiones.RefreshSessions();
      var coleccion=sesiones.Sessions;
      for(int i=0;i<coleccion.Count;i++)
      {
        using var sesion=coleccion[i];
        // The program's own sessions are ignored, and so are system sounds. Otherwise the
        // program's own playback would keep every device counted as sounding.
        if(sesion.State==AudioSessionState.AudioSessionStateActive&&!sesion.IsSystemSoundsSession&&(int)sesion.GetProcessID!=Environment.ProcessId)return true;
      }
    }
    catch(Exception){}
    return false;
  }

  //El formato que entrega la salida ahora mismo, para ver si el aparato lo ha cambiado; cada aparato lleva el suyo.
  static FormatoAudio? FormatoDe(MMDevice aparato)
  {
    try
    {
      using var cliente=aparato.CreateAudioClient();
      var formato=cliente.MixFormat;
      return new FormatoAudio(formato.SampleRate,formato.Channels);
    }
    catch(Exception){return null;}
  }

  bool Abrir(MMDevice aparato,bool porDefecto)
  {
    var id=aparato.ID;
    //El nombre se pide dentro de la protección, porque un fallo aquí tiraría por arriba toda la revisión, todas las salidas.
    var nombre=id;
    WasapiRecorder? captura=null;
    try
    {
      nombre=aparato.FriendlyName;
      //Se abre en modo compartido y en bucle sobre la salida.
      captura=new WasapiRecorderBuilder()
        .WithDevice(aparato)
        .WithSharedMode()
        .WithEventSync()
        .WithBufferLength(100)
        .WithMmcssThreadPriority("Audio")
        .WithLoopbackCapture()
        .Build();
      var formato=captura.WaveFormat;
      var modo=new FormatoAudio(formato.SampleRate,formato.Channels);
      // A format that FormatoAudio rejects is treated as a failure to open, so the device gets the
      // same back-off as other failures.
      if(!modo.Valido)throw new InvalidOperationException($"formato {modo}");

      var salida=new Salida(id,nombre,captura,modo,_reloj.Elapsed);
      captura.DataAvailable+=(datos,banderas,_,_)=>Datos(salida,formato,datos,banderas.HasFlag(AudioClientBufferFlags.Silent));
      captura.RecordingStopped+=(_,e)=>Parada(salida,e.Exception);
      captura.StartRecording();
      // The capture is added to the table only after StartRecording succeeds. A failure leaves
      // nothing to clean up except the recorder itself.
      _salidas[id]=salida;
      Registro.Escribir($"sistema: {salida.Nombre}{(porDefecto?" (por defecto)":"")}, {formato.SampleRate} Hz, {formato.Channels} canales, {formato.BitsPerSample} bits, {formato.Encoding}");
      return true;
    }
    catch(Exception error)
    {
      Registro.Escribir($"sistema: no se pudo abrir {nombre} {error.GetType().Name} {error.HResult:X8}");
      Soltar(captura);
      // A failed open is not retried until Espera (1 s) has passed.
      _noAntesDe[id]=_reloj.Elapsed+Espera;
      return false;
    }
  }

  //Un bloque que no se puede convertir se pierde y se avisa una sola vez; la captura sigue.
  void Datos(Salida salida,WaveFormat formato,ReadOnlySpan<byte> bytes,bool silencio)
  {
    try{Convertir(salida,formato,bytes,silencio);}
    catch(Exception error)
    {
      // The flag is never reset, so a capture that keeps failing logs only once for as long as it
      // lives.
      if(!salida.Avisado)Registro.Escribir($"sistema: {salida.Nombre}: bloque perdido {error.GetType().Name}");
      salida.Avisado=true;
    }
  }

  //Cada salida convierte a su propio conversor y deja su pista en la mezcla; lo que llega al receptor es la suma de todas ellas.
  void Convertir(Salida salida,WaveFormat formato,ReadOnlySpan<byte> bytes,bool silencio)
  {
    int bits=formato.BitsPerSample;
    bool flotante=formato.Encoding==WaveFormatEncoding.IeeeFloat||(formato is WaveFormatExtensible ext&&ext.SubFormat==AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
    int valores=ConversorMuestras.AFloat(bytes,bits,flotante,silencio,ref salida.Muestras);
    // Nothing is written to the mix when no samples came out of the conversion.
    if(valores==0)return;

    // Conversion to the common rate runs outside the mix lock. The lock covers only the hand-off
    // to the mixer.
    var convertido=salida.Conversor.Procesar(salida.Muestras.AsSpan(0,valores),salida.Formato,out var _);
    using var _=_cerrojoMezcla.EnterScope();
    // Checked under the mix lock, the same lock Cerrar takes to mark it closed. This way a block
    // that was converted late cannot put a track back after the output was removed.
    if(salida.Cerrada)return;
    _mezcla.Poner(salida.Id,convertido);
  }

  //El ritmo que saca la mezcla al receptor; se cuenta contra el reloj y no por las vueltas del temporizador.
  void Mezclar()
  {
    //Si una vuelta tarda más que el ritmo, la otra se salta: no pueden estar dos a sacar y enviar la misma mezcla, que se pisarían las cuentas de sacadas.
    if(Interlocked.Exchange(ref _sacando,1)==1)return;
    try
    {
      float[] mezcla;
      //Se saca la mezcla dentro del cerrojo, pero el evento se lanza fuera.
      using(var _=_cerrojoMezcla.EnterScope())
      {
        if(!_mezclando)return;
        // Frames owed are counted from the stopwatch, not from timer ticks, so a late or skipped
        // tick is made up on the next one. At 48000 Hz, 1.2 s elapsed with 57000 already sent
        // gives 600 frames.
        long falta=(long)(_reloj.Elapsed.TotalSeconds*Frecuencia)-_sacadas;
        if(falta<=0)return;
        _sacadas+=falta;
        // One call takes at most one second of frames (48000), even after a long stall. The
        // surplus is still added to _sacadas and is not sent later, so the stream never rushes to
        // catch up.
        mezcla=_mezcla.Sacar(checked((int)Math.Min(falta,Frecuencia)));
      }
      // Invoked outside the lock, so a slow receiver delays only this tick, not the captures
      // feeding the mix.
      Bloque?.Invoke(mezcla,1,Frecuencia);
    }
    catch(Exception error)
    {
      Registro.Escribir($"sistema: mezcla fallida {error.GetType().Name}");
    }
    finally{Volatile.Write(ref _sacando,0);}
  }

  void Parada(Salida salida,Exception? error)
  {
    //El aviso de que la captura se paró puede llegar desde el hilo de la captura; soltarla ahí cruzaría los cerrojos, así que se suelta en otro hilo.
    ThreadPool.QueueUserWorkItem(_=>{try{Quitar(salida,error);}catch(Exception e){Registro.Escribir("sistema: parada fallida "+e.GetType().Name);}ProgramarRevision();});
  }

  void Quitar(Salida salida,Exception? error)
  {
    using var _=_cerrojo.EnterScope();
    // A stop event can arrive for a capture that has already been replaced by a newer one with the
    // same id. Only the exact instance still in the table is removed.
    if(!_encendida||!_salidas.TryGetValue(salida.Id,out var de)||!ReferenceEquals(de,salida))return;

    Registro.Escribir($"sistema: {salida.Nombre}: {Remonte.Motivo(error?.HResult??0)}");
    Cerrar(salida);
    _salidas.Remove(salida.Id);
    // A capture that dies within VidaCorta of opening is held back for Espera. Without this, a
    // device that keeps failing would be reopened on every revision.
    if(_reloj.Elapsed-salida.Desde<VidaCorta)_noAntesDe[salida.Id]=_reloj.Elapsed+Espera;
  }

  //Los avisos se agrupan: la revisión va por su propio temporizador, que se arma una sola vez y se reprograma sin crear nada, y un aviso que llega con la revisión ya programada no hace nada más.
  void ProgramarRevision()
  {
    // Only the first notice in a burst arms the timer; later ones return until RevisionProgramada
    // clears the flag. A burst within Agrupar (300 ms) therefore causes one revision.
    if(!_encendida||Interlocked.Exchange(ref _revisionProgramada,1)==1)return;
    // Parar may dispose the timer between the _encendida check and Change. That disposal is
    // ignored here.
    try{_revisionPendiente?.Change(Agrupar,Timeout.InfiniteTimeSpan);}catch(ObjectDisposedException){}
  }

  void RevisionProgramada()
  {
    // The flag is cleared before revising, so a notice that arrives during the revision schedules
    // another one instead of being lost.
    Volatile.Write(ref _revisionProgramada,0);
    Revisar();
  }

  void Cerrar(Salida salida)
  {
    using(_cerrojoMezcla.EnterScope())
    {
      // Set under the mix lock, together with removing the track, so it orders correctly against
      // Convertir.
      salida.Cerrada=true;
      _mezcla.Quitar(salida.Id);
    }
    try{salida.Captura.StopRecording();}catch{}
    Soltar(salida.Captura);
  }

  static void Soltar(WasapiRecorder? captura)
  {
    if(captura==null)return;
    try{captura.Dispose();}catch{}
  }

  sealed class Salida
  {
    public Salida(string id,string nombre,WasapiRecorder captura,FormatoAudio formato,TimeSpan desde)
    {
      Id=id;Nombre=nombre;Captura=captura;Formato=formato;Desde=desde;
      // Each output has its own resampler state, so tracks with different rates never share
      // history.
      Conversor=new ConversorPista(Frecuencia);
      Muestras=[];
    }

    public string Id{get;}
    public string Nombre{get;}
    public WasapiRecorder Captura{get;}
    public FormatoAudio Formato{get;}
    public TimeSpan Desde{get;}
    public readonly ConversorPista Conversor;
    public float[] Muestras;
    public bool Cerrada;
    public bool Avisado;
  }
}
