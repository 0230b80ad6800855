/*
 * Makes a maximized WPF window fill the work area of its nearest monitor instead of the default
 * maximized bounds. Corrigir installs a window-message hook once the native handle exists. The
 * hook answers WM_GETMINMAXINFO by rewriting the maximized position and size from GetMonitorInfo.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace KitConverter.Services;

public static class JanelaMaximizada
{
    public static void Corrigir(Window janela)
    {
        // O gancho só pode ser instalado quando a janela já tem identificador.
        janela.SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(janela).Handle)
                ?.AddHook(Hook);
    }
    private static IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages pass through unhandled.
        if (msg != WmGetMinMaxInfo) return IntPtr.Zero;

        var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        // GetMonitorInfo needs the structure size set before the call.
        var informacao = new MonitorInfo { Tamanho = Marshal.SizeOf<MonitorInfo>() };
        // If the monitor lookup fails, the default maximized bounds stay.
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref informacao))
            return IntPtr.Zero;

        var proporcoes = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // The position is relative to the monitor's top-left corner, so a 40-pixel taskbar on the
        // left gives X = 40.
        proporcoes.PosicaoMax.X = informacao.Trabalho.Esquerda - informacao.Monitor.Esquerda;
        proporcoes.PosicaoMax.Y = informacao.Trabalho.Topo - informacao.Monitor.Topo;
        proporcoes.TamanhoMax.X = informacao.Trabalho.Direita - informacao.Trabalho.Esquerda;
        proporcoes.TamanhoMax.Y = informacao.Trabalho.Baixo - informacao.Trabalho.Topo;
        Marshal.StructureToPtr(proporcoes, lParam, true);
        handled = true;
        return IntPtr.Zero;
    }
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>
    /// Field order and sizes follow the Win32 MONITORINFO, RECT, POINT and MINMAXINFO layouts.
    /// Reordering them breaks the marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Tamanho;
        public Retangulo Monitor;
        public Retangulo Trabalho;
        public int Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Retangulo
    {
        public int Esquerda, Topo, Direita, Baixo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Ponto
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public Ponto Reservado, TamanhoMax, PosicaoMax, MinimoArrasto, MaximoArrasto;
    }

    private const int WmGetMinMaxInfo = 0x0024;
    private const int MonitorDefaultToNearest = 2;
}
