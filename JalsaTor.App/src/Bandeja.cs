using System.Runtime.InteropServices;
using JalsaTor.Nucleo;

namespace JalsaTor.App;

/// <summary>
/// Icono en la bandeja y el menú nativo de Win32. WinUI 3 no expone la
/// bandeja, así que se habla con `Shell_NotifyIcon` directamente y se
/// crea un popup menu con `TrackPopupMenuEx`.
/// Los mensajes los recibe una ventana propia, oculta; el icono
/// se añade ahí y los eventos de la bandeja pasan por ese proc.
/// </summary>
internal sealed class Bandeja: IDisposable {
	/// <summary>
	/// The tray callback uses this private message number. It has to stay clear of the other
	/// messages this proc handles.
	/// </summary>
	private const int WmApp = 0x8001; // callback de la bandeja
	private const int WmHotkey = 0x0312;
	private const uint ModAlt = 0x0001;
	private const uint ModControl = 0x0002;
	private const uint ModNoRepeat = 0x4000;
	private const uint TeclaP = 0x50;

	private readonly WndProc _proc;
	private readonly nint _ventana;
	private nint _icono;
	private bool _version4;
	private readonly uint _barraCreada;
	private readonly Func<IReadOnlyList<Opcion>> _menu;
	private readonly Action _clic;

	public Bandeja(string icono, Func<IReadOnlyList<Opcion>> menu, Action clic) {
		_menu = menu;
		_clic = clic;
		// The delegate is kept in a field so the garbage collector cannot reclaim it while Windows
		// still holds its pointer as the window procedure.
		_proc = Procesar;
		var w = new WndClassEx {
			cbSize = Marshal.SizeOf<WndClassEx>(),
			lpfnWndProc = _proc,
			hInstance = GetModuleHandle(null),
			lpszClassName = "JalsaTor.Bandeja",
		};
		RegisterClassEx(ref w);
		// Ventana oculta de nivel superior para el proc: una de solo
		// mensajes (`HWND_MESSAGE`) no recibe el `WM_TASKBARCREATED`
		// que se difunde cuando `explorer.exe` rearranca.
		_ventana = CreateWindowEx(0, w.lpszClassName, "", 0, 0, 0, 0, 0,
			nint.Zero, nint.Zero, w.hInstance, nint.Zero);
		// Explorer broadcasts this registered message after it starts, and that is when the icon
		// is added again.
		_barraCreada = RegisterWindowMessage("TaskbarCreated");
		_icono = Cargar(icono);
		Anadir();
		// Atajo global `Ctrl+Alt+P`, con el mismo efecto que el clic en
		// el icono. `MOD_NOREPEAT` para que se dispare una vez por
		// pulsación, no en bucle al mantener la tecla.
		if (!RegisterHotKey(_ventana, 1, ModControl | ModAlt | ModNoRepeat, TeclaP))
			Registro.Escribir($"atajo Ctrl+Alt+P ocupado: {Marshal.GetLastWin32Error()}");
	}

	/// <summary>Texto del tooltip; se conserva para reenviarlo cada vez
	/// que se añade o modifica el icono.</summary>
	private string _texto = "JalsaTor";

	/// <summary>Cambia el icono y el tooltip de la bandeja.</summary>
	/// <param name="icono">Icono.</param>
	/// <param name="texto">Texto.</param>
	public void Cambiar(string icono, string texto) {
		// The new icon is loaded before the old handle is destroyed, so the struct never points at
		// a freed HICON.
		var anterior = _icono;
		_icono = Cargar(icono);
		_texto = texto;
		// `NIM_MODIFY` con un icono nuevo lo intercambia sin perder
		// el puesto de la bandeja ni el callback al que va.
		var d = Datos(NifIcon | NifTip | NifShowTip);
		Shell_NotifyIcon(NimModify, ref d);
		// El anterior se libera una vez el nuevo esté en sitio para
		// que la bandeja nunca pinte un hueco por un frame.
		if (anterior != nint.Zero) DestroyIcon(anterior);
	}

	public void Dispose() {
		// The hotkey and the tray entry both belong to _ventana, so they are released before the
		// window is destroyed.
		UnregisterHotKey(_ventana, 1);
		var d = Datos(0);
		Shell_NotifyIcon(NimDelete, ref d);
		// The HICON is freed only after NIM_DELETE, so the shell is not left holding a released
		// handle.
		if (_icono != nint.Zero) DestroyIcon(_icono);
		DestroyWindow(_ventana);
	}

	private void Anadir() {
		var d = Datos(NifMessage | NifIcon | NifTip | NifShowTip);
		Shell_NotifyIcon(NimAdd, ref d);
		// `NOTIFYICON_VERSION_4` cambia la forma en la que llegan los
		// clics — de mensajes por botón a `NIN_SELECT` — y deja
		// acompañar el popup con el tip de la app.
		d.uVersion = 4u;
		// If setting version 4 fails, the flag stays false and clicks fall back to WM_LBUTTONUP
		// handling.
		_version4 = Shell_NotifyIcon(NimSetVersion, ref d);
	}

	/// <summary>
	/// hWnd together with uID 1 identifies the icon, so add, modify, version and delete must all
	/// build their data here to stay on the same entry.
	/// </summary>
	private NotifyIconData Datos(uint banderas) => new() {
		cbSize = Marshal.SizeOf<NotifyIconData>(),
		hWnd = _ventana,
		uID = 1,
		uFlags = banderas,
		uCallbackMessage = WmApp,
		hIcon = _icono,
		szTip = _texto,
	};

	/// <summary>Carga el icono del archivo según las métricas del
	/// sistema: en 200% la barra de tareas saca el `.ico` a 48 px
	/// y al icono de 16 lógicos lo convierte el escalado en una mancha.
	/// `GetSystemMetrics(SM_CXSMICON)` devuelve el tamaño físico real.</summary>
	/// <param name="icono">Icono.</param>
	/// <returns>Resultado de la operación.</returns>
	private static nint Cargar(string icono) {
		// The size comes back in physical pixels. At 200% scaling a 16-pixel logical icon is
		// requested at 32.
		var tam = GetSystemMetrics(49); // SM_CXSMICON
		return LoadImage(nint.Zero,
			Path.Combine(AppContext.BaseDirectory, "Assets", icono),
			1u /* IMAGE_ICON */, tam, tam, 0x0010u /* LR_LOADFROMFILE */);
	}

	private nint Procesar(nint hwnd, uint mensaje, nint w, nint l) {
		// The TaskbarCreated id is registered at runtime, so it cannot be a switch case and is
		// tested here before the fixed messages.
		if (mensaje == _barraCreada) {
			// Re-añadir el icono después de que `explorer.exe` se
			// rearranque (al actualizar o cuando se cae).
			Anadir();
			return nint.Zero;
		}
		// Atajo global `Ctrl+Alt+P` → misma acción que el clic.
		// `wParam` lleva el id que se le pasó a `RegisterHotKey`,
		// `lParam` las teclas y demás sin uso aquí.
		if (mensaje == WmHotkey) {
			_clic.Invoke();
			return nint.Zero;
		}
		if (mensaje == WmApp) {
			// Only the low word of lParam carries the tray event, so the mask keeps the event code
			// and drops the upper bits.
			int evento = (int)(l.ToInt64() & 0xFFFF);
			switch (evento) {
			case WmContextMenu: EnsenarMenu(); break;
			case WmLButtonUp:
				// With version 4 a left click also produces NIN_SELECT, so WM_LBUTTONUP acts only
				// on the older protocol and the action never runs twice per click.
				if (!_version4) _clic.Invoke();
				break;
			case NinSelect:
			case NinKeySelect:
				// NIN_KEYSELECT covers keyboard activation of the icon, which only the version 4
				// protocol reports.
				if (_version4) _clic.Invoke();
				break;
			}
			return nint.Zero;
		}
		return DefWindowProc(hwnd, mensaje, w, l);
	}

	private void EnsenarMenu() {
		var opciones = _menu();
		var menu = CreatePopupMenu();
		for (int i = 0; i < opciones.Count; i++) {
			var o = opciones[i];
			// A null entry in the list becomes a separator and takes no id, but it still uses up
			// its index.
			if (o is null) { AppendMenu(menu, 0x0800u /* MF_SEPARATOR */, 0, null); continue; }
			AppendMenu(menu, (o.Marcada ? 0x0008u /* MF_CHECKED */ : 0u)
				| (o.Activa ? 0u : 0x0003u /* MF_GRAYED | MF_DISABLED */),
				(uint)(i + 1), o.Texto);
		}
		// The cursor position is read before the menu opens so the menu appears where the right
		// click happened.
		GetCursorPos(out var pt);
		// Sin esto el menú no se cierra tocando fuera (el fallo
		// aquí da un menú mudo que parece muerto en lugar de
		// error).
		SetForegroundWindow(_ventana);
		// TPM_RETURNCMD | TPM_NONOTIFY | TPM_RIGHTBUTTON
		int elegida = TrackPopupMenuEx(menu, 0x0182u,
			pt.X, pt.Y, _ventana, nint.Zero);
		// El menú no se cierra bien si no se manda un mensaje
		// inerte después.
		PostMessage(_ventana, 0, nint.Zero, nint.Zero);
		DestroyMenu(menu);
		// Item ids are index plus one because zero means the menu was dismissed. Choosing the
		// third entry returns 3, which maps back to index 2. Activa is checked again so a greyed
		// entry never runs.
		if (elegida > 0 && opciones[elegida - 1] is { Activa: true } opcion) opcion.Accion();
	}

	/// <summary>Entrada del menú de la bandeja.</summary>
	/// <param name="Texto">Texto del campo.</param>
	/// <param name="Accion">Accion.</param>
	/// <param name="Marcada">Marcada.</param>
	/// <param name="Activa">Activa.</param>
	public sealed record Opcion(string Texto, Action Accion,
		bool Marcada = false, bool Activa = true);

	// ---- Structs y constantes ----

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct NotifyIconData {
		public int cbSize;
		public nint hWnd;
		public uint uID;
		public uint uFlags;
		public uint uCallbackMessage;
		public nint hIcon;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string szTip;
		public uint dwState, dwStateMask;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string szInfo;
		// El primer campo del union reusa la posición del antiguo
		// `uTimeout`; está aquí para que el tamaño calce.
		public uint uVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string szInfoTitle;
		public uint dwInfoFlags;
		public Guid guidItem;
		public nint hBalloonIcon;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct Punto { public int X, Y; }

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct WndClassEx {
		public int cbSize;
		public uint style;
		public WndProc lpfnWndProc;
		public int cbClsExtra, cbWndExtra;
		public nint hInstance, hIcon, hCursor, hbrBackground;
		public string lpszMenuName, lpszClassName;
		public nint hIconSm;
	}

	private delegate nint WndProc(nint hwnd, uint mensaje, nint w, nint l);

	private const int WmContextMenu = 0x007B; // clic derecho
	private const int WmLButtonUp = 0x0202; // clic en versiones antiguas
	private const int NinSelect = 0x0400;
	private const int NinKeySelect = 0x0401;

	private const uint NimAdd = 0x0000;
	private const uint NimModify = 0x0001;
	private const uint NimDelete = 0x0002;
	private const uint NimSetVersion = 0x0004;
	private const uint NifMessage = 0x0001, NifIcon = 0x0002, NifTip = 0x0004, NifShowTip = 0x0080;

	// ---- P/Invoke Win32 ----
	// Todo en `user32.dll` salvo la bandeja (`shell32.dll`) y
	// `GetModuleHandle` (`kernel32.dll`).

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern ushort RegisterClassEx(ref WndClassEx c);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern nint CreateWindowEx(int ex, string clase, string nombre,
		int estilo, int x, int y, int w, int h, nint padre, nint menu, nint inst, nint param);
	[DllImport("user32.dll")] private static extern bool DestroyWindow(nint h);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern nint DefWindowProc(nint h, uint m, nint w, nint l);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern uint RegisterWindowMessage(string nombre);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern nint GetModuleHandle(string nombre);

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern bool Shell_NotifyIcon(uint mensaje, ref NotifyIconData d);

	/// <summary>Carga un icono de un archivo `.ico` del disco a un tamaño
	/// concreto para que el escalado de Windows no lo pinte borroso.</summary>
	/// <param name="inst">Inst.</param>
	/// <param name="nombre">Nombre.</param>
	/// <param name="tipo">Tipo.</param>
	/// <param name="w">W.</param>
	/// <param name="h">H.</param>
	/// <param name="banderas">Banderas.</param>
	/// <returns>El `HICON`, o `IntPtr.Zero` si no se pudo cargar.</returns>
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern nint LoadImage(nint inst, string nombre, uint tipo, int w, int h, uint banderas);
	[DllImport("user32.dll")] private static extern bool DestroyIcon(nint h);
	/// <summary>Métricas de sistema. Con `SM_CXSMICON` devuelve los
	/// pixeles físicos del icono pequeño de la barra de tareas.</summary>
	/// <param name="i">Indice o iterador.</param>
	[DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
	[DllImport("user32.dll")] private static extern nint CreatePopupMenu();
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern bool AppendMenu(nint menu, uint banderas, uint id, string texto);
	[DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
	[DllImport("user32.dll")]
	private static extern int TrackPopupMenuEx(nint menu, uint banderas, int x, int y, nint h, nint tpm);
	[DllImport("user32.dll")] private static extern bool GetCursorPos(out Punto p);
	[DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool RegisterHotKey(nint h, int id, uint mods, uint tecla);
	[DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint h, int id);
	[DllImport("user32.dll")] private static extern bool PostMessage(nint h, uint m, nint w, nint l);
}
