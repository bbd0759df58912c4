/*
 * Holds the app's user-facing phrases as static properties and methods that return either the
 * Spanish or the English wording. Most members build both texts and pass them to E, which hands
 * them to Idioma.Elegir to pick one, so the language is chosen on each read and not once at
 * startup. Several methods turn enum values, plan or product keys and ErrorNube server errors into
 * messages through switch expressions. In those, the first matching arm wins and a discard arm
 * catches everything else. Horas and Reloj format durations given in seconds, and the quota
 * phrases reuse Horas. No state is shared apart from that call into Idioma.Elegir.
 */
using System;
using JalsaTor.Nucleo;

namespace JalsaTor.App;

/// <summary>
/// Todo lo que se le enseña a la persona, en español o en inglés.
/// Cada frase es una función con las dos redacciones, escogidas por <c>Idioma.Elegir</c>.
/// </summary>
internal static class T
{
    /// <summary>
    /// Threshold in seconds for Quedan: 60 * 60 * 1000 is 3,600,000 seconds, which is 1,000 hours.
    /// A remaining balance at or above it is shown as having no hour limit instead of a count.
    /// </summary>
    const int SinTope = 60 * 60 * 1000;

    /// <summary>
    /// Both wordings are always built before E runs, even the one that is thrown away. So any
    /// concatenation or Horas call in an argument runs for both languages. Members are
    /// expression-bodied, so E runs again on every read, and nothing in this class caches the
    /// result.
    /// </summary>
    static string E(string es, string en) => JalsaTor.Nucleo.Idioma.Elegir(es, en);

    /// <summary>
    /// Properties like this recompute their text on each access. Static readonly fields would have
    /// captured one language once; these follow whatever Idioma.Elegir returns at the moment of the
    /// read.
    /// </summary>
    public static string Grabar => E("Grabar reunión", "Record meeting");
    public static string ConectarTitulo => E("Pregunta a tu IA por tus reuniones", "Ask your AI about your meetings");
    /// <summary>
    /// Maps an AI client key to a display name without E, since the names are the same in both
    /// languages. Matching is exact and case-sensitive: "chatgpt" gives ChatGPT and "cursor" gives
    /// Cursor. Any other value gives Claude, including null or "ChatGPT".
    /// </summary>
    public static string Conectar(string ia) => (ia) switch
    {
        "chatgpt" => "ChatGPT",
        "cursor" => "Cursor",
        _ => "Claude",
    };
    public static string Terminar => E("Terminar", "Finish");
    public static string Grabando => E("Grabando", "Recording");
    public static string OtrosCallados => E("No oigo a los demás. Estoy volviendo a conectar el sonido del PC y sigo grabando.",
                                            "I can't hear the others. Reconnecting the PC sound, still recording.");
    public static string SinDisco => E("El audio no se está guardando en este PC. Mira que quede espacio en el disco. Sigo intentándolo sin parar la grabación.",
                                       "The audio isn't being saved on this PC. Check there's free disk space. I keep trying without stopping the recording.");

    /// <summary>
    /// Identical in both languages, so E returns the same string whichever language it picks.
    /// </summary>
    public static string Atajo => E("Ctrl + Alt + P", "Ctrl + Alt + P");
    public static string Panel => E("Abrir JalsaTor", "Open JalsaTor");
    public static string Salir => E("Salir", "Quit");
    public static string AbrirAlIniciar => E("Abrir al iniciar sesión", "Open at login");
    public static string CerrarSesion => E("Cerrar sesión", "Sign out");

    public static string Bienvenida => E("Tus reuniones, con acta y sin bot en la llamada.", "Your meetings, with minutes and no bot in the call.");
    public static string Correo => E("Correo", "Email");
    public static string CorreoEjemplo => E("nombre@empresa.com", "name@company.com");
    public static string Continuar => E("Continuar", "Continue");
    /// <summary>
    /// The address is inserted as given, with no trimming or checks. A null correo leaves an empty
    /// gap, because C# string concatenation treats null as empty.
    /// </summary>
    public static string CodigoEnviado(string correo) => E("Te hemos mandado un código a " + correo + ".", "We sent a code to " + correo + ".");
    public static string Codigo => E("Código", "Code");
    public static string Entrar => E("Entrar", "Sign in");
    public static string ConGoogle => E("Continuar con Google", "Continue with Google");
    public static string ConMicrosoft => E("Continuar con Microsoft", "Continue with Microsoft");
    public static string VueltaNavegador => E("Ya has entrado. Puedes cerrar esta pestaña y volver a JalsaTor.", "You are signed in. You can close this tab and go back to JalsaTor.");
    public static string ConCorreo => E("o con tu correo", "or with your email");
    public static string EsperandoGoogle => E("Termina en el navegador. Te esperamos aquí.", "Finish in your browser. We will wait here.");
    public static string OtroCorreo => E("Usar otro correo", "Use another email");

    public static string Listo => E("Listo para grabar", "Ready to record");
    public static string ListoDetalle => E("Graba tu micro y lo que suena en el PC: Teams, Meet, Zoom o una llamada.", "Records your mic and what plays on the PC: Teams, Meet, Zoom or a call.");
    public static string Micro => E("Tu micro", "Your mic");
    public static string Sistema => E("Los demás", "Others");
    /// <summary>
    /// Example: 5400 seconds is below SinTope, so the text is "Te quedan 1 h 30 min" or "1 h 30 min
    /// left". A value of 3,600,000 or more gives the no-limit text instead. Horas is called twice,
    /// once for each language, before E picks one.
    /// </summary>
    public static string Quedan(int segundos) => segundos < SinTope
        ? E("Te quedan " + Horas(segundos), Horas(segundos) + " left")
        : E("Sin límite de horas", "No hour limit");
    /// <summary>
    /// Error also returns this text for TipoError.SinPlan, so changing it changes both messages.
    /// </summary>
    public static string SinHoras => E("No te quedan horas este mes.", "You have no hours left this month.");

    public static string Ajustes => E("Ajustes", "Settings");
    public static string CuentaTitulo => E("Cuenta", "Account");
    public static string SinCuenta => E("No has entrado. Entra desde el panel.", "You're not signed in. Sign in from the panel.");
    public static string BorrarCuenta => E("Borrar la cuenta…", "Delete account…");
    public static string BorrarCuentaDetalle => E("Se borran tu cuenta, tus actas y el audio que quede en el servidor. No se puede deshacer.",
                                                  "Your account, your minutes and any audio left on the server are deleted. This can't be undone.");
    public static string BorrarParaSiempre => E("Borrar para siempre", "Delete forever");
    public static string NoBorradaCuenta => E("No se pudo borrar la cuenta. Mira la conexión y vuelve a probar.",
                                              "Couldn't delete the account. Check your connection and try again.");

    public static string PlanYHoras => E("Plan y horas", "Plan and hours");
    public static string MirandoPlan => E("Mirando tu plan…", "Checking your plan…");
    /// <summary>
    /// Keys are matched exactly. "pro" and "cortesia" have their own labels; any other key, null
    /// included, is labelled as the free plan.
    /// </summary>
    public static string NombrePlan(string plan) => plan switch
    {
        "pro" => E("Plan Pro", "Pro plan"),
        "cortesia" => E("Plan de cortesía", "Complimentary plan"),
        _ => E("Plan gratis", "Free plan"),
    };
    public static string HorasUsadas => E("Horas usadas este mes", "Hours used this month");
    /// <summary>
    /// Both amounts go through Horas, so 7200 used of 36000 included reads "Has usado 2 h 0 min de
    /// 10 h 0 min este mes."
    /// </summary>
    public static string HasUsado(int usados, int incluidos) => E($"Has usado {Horas(usados)} de {Horas(incluidos)} este mes.", $"You've used {Horas(usados)} of {Horas(incluidos)} this month.");
    /// <summary>
    /// Uses the same Horas formatting, so zero seconds reads "0 min" and not an empty amount.
    /// </summary>
    public static string HorasExtra(int segundos) => E("Y " + Horas(segundos) + " de horas extra, que no caducan.", "Plus " + Horas(segundos) + " of extra hours, which don't expire.");
    /// <summary>
    /// Returns null when p is null, because p?.Estado is then null and lands on the discard arm. It
    /// also returns null when Estado is anything but "concedida" or "denegada", so callers must
    /// handle a null line. For a granted trial, Quedan 1 uses the singular text and Quedan 3 gives
    /// "Te quedan 3 reuniones gratis…". Quedan 0 or below switches to the used-up text built from
    /// Reuniones; for example, 2 gives "Has usado tus 2 reuniones gratis."
    /// </summary>
    public static string LineaPrueba(Prueba p) => p?.Estado switch
    {
        "concedida" => p.Quedan == 1 ? E("Te queda 1 reunión gratis, de hasta 1 hora.", "You have 1 free meeting left, up to 1 hour.")
                       : p.Quedan > 1 ? E($"Te quedan {p.Quedan} reuniones gratis, de hasta 1 hora cada una.", $"You have {p.Quedan} free meetings left, up to 1 hour each.")
                       : E($"Has usado tus {p.Reuniones} reuniones gratis.", $"You've used your {p.Reuniones} free meetings."),
        "denegada" => E("Este PC ya usó su prueba gratis.", "This PC has already used its free trial."),
        _ => null,
    };
    public static string PasarAPro => E("Pasar a Pro", "Upgrade to Pro");
    public static string ComprarHoras => E("Comprar horas", "Buy hours");
    public static string GestionarSuscripcion => E("Gestionar suscripción", "Manage subscription");
    /// <summary>
    /// Keys are matched exactly. Any key other than the four listed, null included, is labelled as
    /// the 25-hour pack.
    /// </summary>
    public static string Producto(string clave) => clave switch
    {
        "pro-mes" => E("Pro, pago mensual", "Pro, monthly"),
        "pro-anual" => E("Pro, pago anual", "Pro, yearly"),
        "horas-5" => E("5 horas", "5 hours"),
        "horas-10" => E("10 horas", "10 hours"),
        _ => E("25 horas", "25 hours"),
    };
    public static string NoPago => E("No se ha podido abrir la página de pago. Mira la conexión y vuelve a probar.",
                                     "Couldn't open the payment page. Check your connection and try again.");

    /// <summary>
    /// 0 and 1 have their own wording. Every other value takes the plural form with the number, so
    /// 3 gives "3 IAs ya ven tus reuniones".
    /// </summary>
    public static string CuantasVen(int n) => n switch
    {
        0 => E("Ninguna ve tus reuniones todavía", "None can see your meetings yet"),
        1 => E("1 IA ya ve tus reuniones", "1 AI can see your meetings"),
        _ => E($"{n} IAs ya ven tus reuniones", $"{n} AIs can see your meetings"),
    };
    /// <summary>
    /// Any EstadoIa other than YaVeReuniones and ConectadaSinUso is shown as not connected.
    /// </summary>
    public static string EstadoDeIa(EstadoIa e) => e switch
    {
        EstadoIa.YaVeReuniones => E("Ya ve tus reuniones", "Sees your meetings"),
        EstadoIa.ConectadaSinUso => E("Conectada, falta que la use", "Connected, not used yet"),
        _ => E("Sin conectar", "Not connected"),
    };
    public static string ConectarBoton => E("Conectar", "Connect");
    public static string Desconectar => E("Desconectar", "Disconnect");
    public static string NoDesconectada => E("No se ha podido desconectar. Mira la conexión y vuelve a probar.",
                                             "Couldn't disconnect. Check your connection and try again.");

    public static string IdiomaTitulo => E("Idioma", "Language");
    public static string IdiomaDeLaApp => E("Idioma de JalsaTor", "JalsaTor language");
    public static string IdiomaSistema => E("El del sistema", "System language");
    public static string IdiomaAyuda => E("La interfaz y los avisos. Por defecto, el idioma de Windows.", "The interface and alerts. By default, your Windows language.");
    public static string SeAplicaAlVolver => E("Se aplica al volver a abrir la app.", "Takes effect when you reopen the app.");
    public static string VolverAAbrir => E("Volver a abrir", "Reopen");

    public static string AjustesMenu => E("Ajustes…", "Settings…");
    public static string VerPlanes => E("Ver planes", "See plans");

    public static string Subiendo => E("Subiendo el audio", "Uploading audio");

    public static string SubirGrabacion => E("Subir una grabación", "Upload a recording");
    /// <summary>
    /// The number is inserted as given and nothing here limits it to 0–100, so the caller must pass
    /// a percentage already in range.
    /// </summary>
    public static string LeyendoArchivo(int por) => E($"Leyendo la grabación: {por} %", $"Reading the recording: {por}%");
    public static string ImportarNoSeLee => E("No se ha podido leer ese archivo. Prueba con otro formato (mp3, m4a, wav o mp4).",
                                              "Could not read that file. Try another format (mp3, m4a, wav or mp4).");
    public static string ImportarSinAudio => E("Ese archivo no tiene sonido.", "That file has no sound.");
    public static string Procesando => E("Preparando el acta", "Preparing the minutes");
    public static string ProcesandoDetalle => E("Puedes cerrar esta ventana: te la dejamos aquí cuando esté.",
                                                "You can close this window: it will be here when ready.");
    /// <summary>
    /// Each listed processing step has its own label. Any PasoProcesado value not listed shows
    /// "Terminando" or "Finishing".
    /// </summary>
    public static string Paso(PasoProcesado p) => p switch
    {
        PasoProcesado.Transcribir => E("Transcribiendo", "Transcribing"),
        PasoProcesado.Atribuir => E("Viendo quién habla", "Working out who speaks"),
        PasoProcesado.Acta => E("Escribiendo el acta", "Writing the minutes"),
        PasoProcesado.Preguntas => E("Repasando lo pendiente", "Checking open questions"),
        _ => E("Terminando", "Finishing"),
    };

    public static string Resumen => E("Resumen", "Summary");
    public static string Decisiones => E("Decisiones", "Decisions");
    public static string Acciones => E("Acciones", "Action items");
    public static string PreguntaParaAfinar => E("Una pregunta para afinar", "One question to get it right");
    /// <summary>
    /// Example: DeTotal(2, 5) gives "2 de 5" or "2 of 5". Nothing checks that n is within 1..total.
    /// </summary>
    public static string DeTotal(int n, int total) => E($"{n} de {total}", $"{n} of {total}");
    public static string RespondeOSalta => E("Responde o salta", "Answer or skip");
    public static string Responder => E("Responder", "Answer");
    public static string Saltar => E("Saltar", "Skip");
    public static string Guardando => E("Guardando", "Saving");
    public static string RespuestaNoGuardada => E("No se ha guardado la respuesta. Mira la conexión y vuelve a probar.", "Your answer wasn't saved. Check your connection and try again.");
    public static string CambioNoGuardado => E("No se ha guardado el cambio. Prueba otra vez.", "The change wasn't saved. Try again.");

    public static string Transcripcion => E("Transcripción", "Transcript");
    public static string CopiarTexto => E("Copiar", "Copy");
    public static string Cerrar => E("Cerrar", "Close");
    public static string Cargando => E("Cargando", "Loading");
    /// <summary>
    /// ErrorExportar returns this same text for TipoError.Caducada, so the wording is shared by
    /// both places.
    /// </summary>
    public static string TranscripcionCaducada => E("La transcripción de esta reunión ya no está en el servidor. El acta sigue aquí.",
                                                    "The transcript for this meeting is no longer on the server. The minutes are still here.");
    public static string NoTraerTranscripcion => E("No se ha podido traer la transcripción.", "Couldn't get the transcript.");

    public static string Copiar => E("Copiar el acta", "Copy minutes");
    public static string Copiada => E("Copiada", "Copied");
    public static string CopiadaDetalle => E("Copiada. Pégala donde quieras.", "Copied. Paste it wherever you like.");
    public static string AbrirActa => E("Abrir el acta", "Open minutes");
    public static string Descargar => E("Descargar", "Download");
    /// <summary>
    /// Adjunto reuses this as the prefix for attachment pairs that have no wording of their own.
    /// </summary>
    public static string DescargarActa => E("Acta", "Minutes");
    public static string DescargarTranscripcion => E("Transcripción", "Transcript");

    /// <summary>
    /// Pdf, Docx and Md give fixed names that skip E, because they read the same in both languages.
    /// Every other FormatoExportar value gets the translated "Texto" or "Text".
    /// </summary>
    public static string Formato(FormatoExportar f) => (f) switch
    {
        FormatoExportar.Pdf => "PDF",
        FormatoExportar.Docx => "Word",
        FormatoExportar.Md => "Markdown",
        _ => E("Texto", "Text"),
    };
    /// <summary>
    /// Gives longer type names than Formato. Md stays "Markdown" untranslated, and other values
    /// fall to "Texto" or "Text". Formato and TipoFichero are separate switches, so a new format
    /// has to be added to both.
    /// </summary>
    public static string TipoFichero(FormatoExportar f) => (f) switch
    {
        FormatoExportar.Pdf => E("Documento PDF", "PDF document"),
        FormatoExportar.Docx => E("Documento de Word", "Word document"),
        FormatoExportar.Md => "Markdown",
        _ => E("Texto", "Text"),
    };
    public static string PreparandoFichero => E("Preparando el fichero", "Preparing the file");
    /// <summary>
    /// e must not be null, because e.Tipo is read directly. Caducada reuses TranscripcionCaducada,
    /// and Licencia and SinEntrar share the session-expired text. Any error kind not listed, such
    /// as CodigoMal or Cancelado, falls to the generic "could not prepare the file" message.
    /// </summary>
    public static string ErrorExportar(ErrorNube e) => e.Tipo switch
    {
        TipoError.Caducada => TranscripcionCaducada,
        TipoError.DemasiadoGrande => E("Este PDF sería demasiado grande. Descárgalo en Word o en texto.",
                                    "This PDF would be too large. Download it as Word or text."),
        TipoError.Tope => E("Has descargado muchos ficheros en poco tiempo. Prueba dentro de un rato.",
                                           "You have downloaded many files in a short time. Try again in a while."),
        TipoError.SinRed => E("Sin conexión. Vuelve a probar cuando haya red.", "No connection. Try again when the network is back."),
        TipoError.NoLista => E("El acta aún no está lista.", "The minutes are not ready yet."),
        TipoError.NoExiste => E("Esta reunión ya no existe.", "This meeting no longer exists."),
        TipoError.Licencia or TipoError.SinEntrar => E("Tu sesión ha caducado. Entra otra vez.", "Your session expired. Sign in again."),
        _ => E("No se ha podido preparar el fichero. Prueba otra vez.", "Could not prepare the file. Try again."),
    };
    /// <summary>
    /// Same text in both languages; the extension is part of the label.
    /// </summary>
    public static string DescargarAudio => E("Audio (.m4a)", "Audio (.m4a)");
    /// <summary>
    /// The folder text is inserted verbatim between fixed words. TranscripcionGuardada and
    /// AudioGuardado below follow the same pattern.
    /// </summary>
    public static string Guardada(string carpeta) => E("Guardada en " + carpeta + ".", "Saved in " + carpeta + ".");
    public static string NoGuardada => E("No se ha podido guardar ahí. Prueba en otra carpeta.", "Could not save there. Try another folder.");
    public static string TranscripcionGuardada(string carpeta) => E("Transcripción guardada en " + carpeta + ".", "Transcript saved in " + carpeta + ".");
    public static string AudioGuardado(string carpeta) => E("Audio guardado en " + carpeta + ".", "Audio saved in " + carpeta + ".");
    public static string SinTranscripcion => E("Esta reunión no tiene transcripción guardada.", "This meeting has no saved transcript.");
    public static string NoTranscripcion => E("No se ha podido traer la transcripción. Mira la conexión y vuelve a probar.",
                                               "Could not get the transcript. Check the connection and try again.");
    public static string PreparandoAudio(int porcentaje) => E($"Preparando el audio: {porcentaje} %", $"Preparing the audio: {porcentaje} %");
    public static string AudioBorrado => E("El audio ya se ha borrado.", "The audio has already been deleted.");
    public static string NoAudio => E("No se ha podido bajar el audio. Mira la conexión y vuelve a probar.", "Could not download the audio. Check the connection and try again.");

    /// <summary>
    /// fecha arrives already formatted. This method adds no date formatting, so the date's order
    /// and language come from whoever builds the string.
    /// </summary>
    public static string AudioHasta(string fecha) => E("El audio se guarda hasta el " + fecha + " y luego se borra solo.", "The audio is kept until " + fecha + " and then deleted.");
    public static string Cambiar => E("Cambiar", "Change");
    public static string CuantoAudio => E("Cuánto se guarda el audio", "How long the audio is kept");
    /// <summary>
    /// Only UnDia and Siete are matched. Any other PlazoAudio value is shown as 30 days.
    /// </summary>
    public static string Plazo(JalsaTor.Nucleo.PlazoAudio p) => (p) switch
    {
        JalsaTor.Nucleo.PlazoAudio.UnDia => E("24 horas", "24 hours"),
        JalsaTor.Nucleo.PlazoAudio.Siete => E("7 días", "7 days"),
        _ => E("30 días", "30 days"),
    };
    public static string NoCambioAudio => E("No se ha podido cambiar cuánto se guarda el audio. Mira la conexión y vuelve a probar.",
                                            "Could not change how long the audio is kept. Check the connection and try again.");
    // Borrar la reunión: se borran el acta, la transcripción y el audio, aquí y en el servidor.
    public static string BorrarReunion => E("Borrar la reunión", "Delete the meeting");
    public static string BorrarTitulo => E("¿Borrar esta reunión?", "Delete this meeting?");
    public static string BorrarDetalle => E("Se borran el acta, lo que se dijo y el audio, aquí y en el servidor. Tu IA dejará de verla. No se puede deshacer.",
                                            "The minutes, what was said and the audio are deleted, here and on the server. Your AI will stop seeing it. This cannot be undone.");
    public static string Borrar => E("Borrar", "Delete");
    public static string Cancelar => E("Cancelar", "Cancel");
    public static string NoBorrada => E("No se ha podido borrar la reunión. Mira la conexión y vuelve a probar.",
                                        "Could not delete the meeting. Check the connection and try again.");

    // Enviar el acta por correo.
    public static string EnviarCorreo => E("Enviar por correo", "Send by email");
    public static string EnviarTitulo => E("Enviar el acta por correo", "Email the minutes");
    public static string Enviar => E("Enviar", "Send");
    public static string Enviando => E("Enviando", "Sending");
    /// <summary>
    /// A null or empty correo gives the short form. Whitespace is not empty, so "  " yields "A mí (
    /// )".
    /// </summary>
    public static string ParaMi(string correo) => string.IsNullOrEmpty(correo) ? E("A mí", "To me") : E("A mí (" + correo + ")", "To me (" + correo + ")");
    public static string OtrasDirecciones => E("Otras direcciones", "Other addresses");
    public static string OtrasDireccionesEjemplo => E("ana@empresa.com, luis@empresa.com", "ana@company.com, luis@company.com");
    /// <summary>
    /// The limit of 10 appears here and in DemasiadasDirecciones only as text. Nothing in this
    /// class counts the addresses.
    /// </summary>
    public static string OtrasDireccionesAyuda => E("Separadas por comas. Hasta 10.", "Separated by commas. Up to 10.");
    public static string Nota => E("Nota (opcional)", "Note (optional)");
    public static string Adjuntos => E("Ficheros adjuntos", "Attachments");
    /// <summary>
    /// Switches on the (Que, Formato) pair, so a null a throws before any arm is tried. Only the
    /// four Acta/Transcripcion with Pdf/Docx pairs have their own wording. Any other pair is built
    /// from DescargarActa plus a space plus Formato. For example, (Acta, Md) gives "Acta Markdown"
    /// in Spanish.
    /// </summary>
    public static string Adjunto(Adjunto a) => (a.Que, a.Formato) switch
    {
        (QueExportar.Acta, FormatoExportar.Pdf) => E("Acta en PDF", "Minutes as PDF"),
        (QueExportar.Acta, FormatoExportar.Docx) => E("Acta en Word", "Minutes as Word"),
        (QueExportar.Transcripcion, FormatoExportar.Pdf) => E("Transcripción en PDF", "Transcript as PDF"),
        (QueExportar.Transcripcion, FormatoExportar.Docx) => E("Transcripción en Word", "Transcript as Word"),
        _ => DescargarActa + " " + Formato(a.Formato),
    };
    public static string NotaEjemplo => E("Os paso el acta de hoy.", "Here are today's minutes.");
    /// <summary>
    /// Only exactly 1 takes the singular. Every other count, 0 included, uses the plural sentence
    /// with the number.
    /// </summary>
    public static string EnviadaA(int n) => n == 1 ? E("Enviada a 1 persona.", "Sent to 1 person.") : E($"Enviada a {n} personas.", $"Sent to {n} people.");
    /// <summary>
    /// The rejected address is echoed back unchanged at the end of the sentence, so the person can
    /// see which one failed.
    /// </summary>
    public static string DireccionMal(string d) => E("Esta dirección no parece un correo: " + d, "This does not look like an email address: " + d);
    public static string DemasiadasDirecciones => E("Hay demasiadas direcciones. Como mucho 10.", "Too many addresses. 10 at most.");
    public static string SinDestino => E("Elige a quién mandarla: a ti o a otra dirección.", "Choose who gets it: you or another address.");
    /// <summary>
    /// Arms are tried top to bottom and the first match wins. So each guarded SinRed and Rechazado
    /// arm must stay above its unguarded fallback, or it would never be reached. Trace: SinRed with
    /// status 504 reaches the second arm and returns Dudoso. SinRed with no such code or status
    /// says nothing was sent. Rechazado with Codigo "nota" gets the note message, and Rechazado
    /// with any other code gets the address message. The Tope limits exist only inside the string.
    /// </summary>
    public static string ErrorEnvio(ErrorNube e) => e.Tipo switch
    {
        // Sin respuesta cuenta como «no lo sé», no como «no se ha enviado»: enviarlo otra vez podría duplicar el correo.
        TipoError.SinRed when e.Codigo == "sin_respuesta" => Dudoso,
        TipoError.SinRed when e.Status == 502 || e.Status == 504 => Dudoso,
        TipoError.SinRed => E("Sin conexión. No se ha enviado. Vuelve a intentarlo cuando haya red.", "No connection. Nothing was sent. Try again when the network is back."),
        TipoError.NoEnviado => E("El servicio de correo ha fallado. Pulsa Enviar para volver a intentarlo.", "The email service failed. Press Send to try again."),
        TipoError.Tope => E("Has llegado al tope de envíos (10 por hora y 60 destinatarios al día). Prueba más tarde.", "You have reached the sending limit (10 per hour and 60 recipients per day). Try later."),
        TipoError.NoLista => E("El acta aún no está lista.", "The minutes are not ready yet."),
        TipoError.NoExiste => E("Esta reunión ya no existe.", "This meeting no longer exists."),
        TipoError.Licencia or TipoError.SinEntrar => E("Tu sesión ha caducado. Entra otra vez.", "Your session expired. Sign in again."),
        TipoError.Rechazado when e.Codigo == "correo_desechable" => E("Alguna dirección es de correo temporal y no se admite.", "One of the addresses is a disposable email and is not accepted."),
        TipoError.Rechazado when e.Codigo == "adjuntos" => E("Algún adjunto no se ha aceptado. Revisa los ficheros marcados.", "One attachment was not accepted. Check the files you ticked."),
        TipoError.Rechazado when e.Codigo == "nota" => E("La nota no se ha aceptado. Acórtala o cámbiala.", "The note was not accepted. Shorten or change it."),
        TipoError.Rechazado => E("Revisa las direcciones: alguna no vale.", "Check the addresses: one is not valid."),
        TipoError.DemasiadoGrande => E("Los adjuntos pesan demasiado. Manda la transcripción en Word y no en PDF.", "The attachments are too large. Send the transcript as Word instead of PDF."),
        TipoError.Caducada => E("La transcripción de esta reunión ya no está. Quítala de los adjuntos.", "The transcript for this meeting is no longer there. Remove it from the attachments."),
        _ => E("El correo no está disponible ahora mismo. Prueba más tarde.", "Email is not available right now. Try again later."),
    };
    /// <summary>
    /// Private and reached only from the two ErrorEnvio arms for an unanswered request or a 502 or
    /// 504 status. Those arms share this one uncertain-delivery text.
    /// </summary>
    static string Dudoso => E("No sé si ha salido: el servidor no ha contestado a tiempo. Mira tu correo antes de volver a enviarla.",
                              "Not sure it went out: the server did not answer in time. Check your email before sending it again.");

    public static string Si => E("Sí", "Yes");
    public static string No => E("No", "No");
    public static string Recientes => E("Reuniones recientes", "Recent meetings");
    public static string NoAbrirReunion => E("No se ha podido abrir esa reunión. Mira la conexión y vuelve a probar.", "Could not open that meeting. Check the connection and try again.");
    public static string ReunionSinTitulo => E("Reunión sin título", "Untitled meeting");
    /// <summary>
    /// Null, empty or all-whitespace titles become ReunionSinTitulo in the current language. Any
    /// other title comes back unchanged, with its surrounding spaces and without translation.
    /// </summary>
    public static string Titulo(string? titulo) => string.IsNullOrWhiteSpace(titulo) ? ReunionSinTitulo : titulo;
    /// <summary>
    /// Uses the title exactly as passed, with guillemets in Spanish and curly quotes in English. An
    /// empty title is not replaced by ReunionSinTitulo here, unlike in Titulo.
    /// </summary>
    public static string ActaListaAviso(string titulo) => E("El acta de «" + titulo + "» está lista", "The minutes for “" + titulo + "” are ready");
    public static string PulsaParaAbrir => E("Pulsa para abrirla.", "Click to open them.");
    public static string SigoGrabando => E("Sigo grabando", "Still recording");
    public static string SigoGrabandoTexto => E("JalsaTor se cerró y ha vuelto. La reunión sigue siendo la misma.",
                                                "JalsaTor closed and came back. It's still the same meeting.");

    public static string Reanudada => E("JalsaTor se cerró mientras grababas y he seguido grabando la misma reunión. Solo faltan los segundos que tardó en volver a abrirse.",
                                        "JalsaTor closed while you were recording and I kept recording the same meeting. Only the seconds it took to reopen are missing.");
    /// <summary>
    /// Like ActaListaAviso, it inserts the title as given, with the same per-language quote marks.
    /// </summary>
    public static string EnvioFallido(string titulo) => E("No se ha enviado el acta de «" + titulo + "»", "The minutes for “" + titulo + "” weren't sent");
    public static string FalloLocal => E("No se ha podido leer el audio de este PC. Sigue guardado: vuelve a probar.",
                                         "Could not read the audio on this PC. It is still saved: try again.");
    public static string PasoDelTope => E("Esta reunión pasó del máximo de horas por reunión. El acta llega hasta ese punto: lo que se grabó después no entra.",
                                          "This meeting went over the maximum hours per meeting. The minutes cover up to that point: what was recorded after that isn't included.");
    public static string SinDiscoTitulo => E("El audio no se está guardando", "The audio isn't being saved");

    public static string EnviarActaAlTerminar => E("Enviarme el acta por correo al terminar cada reunión", "Email me the minutes when each meeting ends");

    public static string Acta => E("Acta", "Minutes");
    public static string Nueva => E("Nueva grabación", "New recording");
    public static string Reintentar => E("Reintentar", "Try again");

    public static string HayQueActualizar => E("Hay que actualizar JalsaTor", "JalsaTor needs to update");
    /// <summary>
    /// A null version gives "La versión nueva" or "The new version". Otherwise the value follows
    /// "La " or "Version ", so a version "X" reads "La X" or "Version X". Each language's sentence
    /// is fully concatenated before E chooses one.
    /// </summary>
    public static string HayQueActualizarDetalle(string? version) => E("Esta versión ya no se puede usar. "
                + (version is null ? "La versión nueva" : "La " + version)
                + " se instala sola y JalsaTor se vuelve a abrir en unos segundos. Tus reuniones y sus actas no se tocan.",
                "This version can no longer be used. "
                + (version is null ? "The new version" : "Version " + version)
                + " installs by itself and JalsaTor reopens in a few seconds. Your meetings and their notes stay as they are.");
    public static string BuscandoVersion => E("Buscando la versión nueva…", "Looking for the new version…");
    public static string Descargando => E("Descargando…", "Downloading…");
    public static string Instalando => E("Instalando…", "Installing…");
    public static string NoSeBajo => E("No se ha podido bajar la versión nueva. Mira la conexión y vuelve a probar.", "The new version could not be downloaded. Check the connection and try again.");

    // Del servidor al cliente: se le cuenta a la persona qué ha pasado y qué puede hacer.
    public static string Error(ErrorNube e) => e.Tipo switch
    {
        TipoError.SinRed => E("Sin conexión. El audio está a salvo en este PC y se sube solo cuando vuelva la red.", "No connection. The audio is safe on this PC and uploads when the network is back."),
        TipoError.SinPlan => SinHoras,
        TipoError.Tope => E("Demasiadas peticiones en poco tiempo. Espera un momento y vuelve a probar: el audio está a salvo en este PC.",
                            "Too many requests in a short time. Wait a moment and try again: the audio is safe on this PC."),
        TipoError.Licencia or TipoError.SinEntrar => E("Tu sesión ha caducado. Entra otra vez: el audio está a salvo en este PC y se sube al entrar.",
                                                               "Your session expired. Sign in again: the audio is safe on this PC and uploads when you do."),
        TipoError.Cancelado => E("No se terminó de entrar en el navegador. Prueba otra vez.",
                                             "Sign-in was not finished in the browser. Try again."),
        TipoError.Token => E("No se ha podido entrar con esa cuenta. Prueba otra vez o entra con tu correo.",
                                   "That account could not sign in. Try again or use your email."),
        TipoError.CuentaUnida => E("Ese correo ya está unido a otra cuenta de Google o Microsoft. Entra con tu correo.",
                                       "That email is already linked to another Google or Microsoft account. Sign in with your email."),
        TipoError.CodigoMal => E("Ese código no vale. Mira el último correo.", "That code is not valid. Check the latest email."),
        TipoError.Actualizar => E("Hay una versión nueva. Se instala sola en un momento.", "A new version is ready. It installs in a moment."),
        TipoError.Rechazado when e.Codigo == "pista_muda" => E("No se oyó nada en una de las pistas. Revisa el micro y el sonido del PC.",
                                                                     "One track was silent. Check the mic and the PC sound."),
        _ => E("Algo ha fallado en el servidor. El audio está a salvo en este PC.", "Something failed on the server. The audio is safe on this PC."),
    };

    /// <summary>
    /// Covers both capture sources in one message; it does not say which of the two failed to open.
    /// </summary>
    public static string NoEmpieza => E("No se ha podido abrir el micro o el sonido del PC. Revisa que el micro esté conectado y vuelve a probar.",
                                        "Could not open the mic or the PC sound. Check that the mic is connected and try again.");

    public static string SinAac => E("Este Windows no tiene códec de audio (edición N). Instala el Media Feature Pack desde Configuración.",
                                     "This Windows has no audio codec (N edition). Install the Media Feature Pack from Settings.");

    /// <summary>
    /// Turns whole seconds into hours and minutes for Quedan, HasUsado and HorasExtra. Seconds
    /// under a minute are dropped: 59 gives "0 min", and 5400 gives "1 h 30 min". 90000 gives "25 h
    /// 0 min", because whole hours come from TotalHours and so days fold into the hour count.
    /// </summary>
    public static string Horas(int segundos)
    {
        var t = TimeSpan.FromSeconds(segundos);
        // The int cast truncates TotalHours, and t.Minutes is the 0–59 minutes component. So 3659
        // seconds gives "1 h 0 min" and 7199 gives "1 h 59 min", never rounding up.
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{t.Minutes} min";
    }

    /// <summary>
    /// Formats elapsed seconds as a clock. 75.4 gives "01:15" because the format shows only whole
    /// seconds, and 3725 gives "1:02:05".
    /// </summary>
    public static string Reloj(double segundos)
    {
        // Negative values are clamped to zero here. Math.Max passes NaN through, and
        // TimeSpan.FromSeconds throws on NaN, so callers must pass a real number.
        var t = TimeSpan.FromSeconds(Math.Max(0, segundos));
        // The backslashes escape the colons, because custom TimeSpan format strings need literal
        // characters escaped. Below one hour the hours field is left out, so short recordings read
        // as mm:ss.
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
    }
}
