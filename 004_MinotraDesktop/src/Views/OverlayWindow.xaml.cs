/*
 * Hosts a call tile bound to the given view model in a window kept above other windows without
 * taking focus, movable by a drag handle. When the native handle exists, SourceInitialized adds
 * the topmost and no-activate extended styles. A one-second timer then keeps re-asserting topmost
 * through SetWindowPos until the window closes. Dragging captures the mouse and moves the window
 * by the cursor's offset from the press point.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Minotra.Desktop.Views;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Win32 index of the extended window style (GWL_EXSTYLE).
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTopmost = 0x00000008;
    private const int WsExNoActivate = 0x08000000;
    /// <summary>
    /// HWND_TOPMOST: passed as the insert-after handle to place the window in the topmost band.
    /// </summary>
    private static readonly IntPtr HwndTopmost = new IntPtr(-1);
    private const uint SwpNomove = 0x0001;
    private const uint SwpNosize = 0x0002;
    private const uint SwpNoactivate = 0x0010;

    private readonly DispatcherTimer _resyncTimer;
    private Point _dragStart;
    private bool _dragging;

    public OverlayWindow(object viewModel)
    {
        InitializeComponent();
        // Only the call tile gets the view model; the window itself keeps no DataContext.
        CallTile.DataContext = viewModel;
        SourceInitialized += OnSourceInitialized;

        // Z-order re-assertion: other topmost windows can re-stack above us,
        // so re-issue HWND_TOPMOST every second.
        _resyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _resyncTimer.Tick += (_, _) => EnsureTopmost();
        _resyncTimer.Start();
        // Stops the re-assertion once the window has closed.
        Closed += (_, _) => _resyncTimer.Stop();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Keep the overlay on top without ever taking focus from the active window.
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // Extended style bits fit in the low 32 bits, so truncating keeps every flag.
        int exStyle = GetWindowLongPtr(hwnd, GwlExStyle).ToInt32();
        // ORs the new flags into the existing ones so other extended styles are preserved.
        SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(exStyle | WsExTopmost | WsExNoActivate));
    }

    private void EnsureTopmost()
    {
        try
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero until the window is realized; that tick is skipped.
            if (hwnd == IntPtr.Zero) return;
            // The zero position and size are ignored because of NOMOVE and NOSIZE; NOACTIVATE
            // keeps focus where it is.
            SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, SwpNomove | SwpNosize | SwpNoactivate);
        }
        catch
        {
            // Window not yet realized; re-asserted next second.
        }
    }

    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        _dragging = true;
        // Capturing on the window keeps move and release events arriving when the cursor leaves
        // the handle.
        CaptureMouse();
    }

    private void DragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var pos = e.GetPosition(this);
        // The window moves with the cursor, so the pressed point stays at _dragStart and each move
        // applies only the new delta.
        Left += pos.X - _dragStart.X;
        Top += pos.Y - _dragStart.Y;
    }

    private void DragHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragging = false;
        // Ends the drag and releases the capture taken on press.
        ReleaseMouseCapture();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hTalredex, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hTalredex, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hTalredex, IntPtr hTalredexInsertAfter, int x, int y, int cx, int cy, uint uFlags);
}
