/*
 * Shows the diagnostics view model in a window, polls its log tail every two seconds while the
 * window is open and keeps the tail box scrolled to the newest text; the buttons pass straight
 * through to the view model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views;

public partial class DiagnosticsWindow : Window
{
    private readonly DiagnosticsViewModel _vm;
    private readonly DispatcherTimer _timer;

    public DiagnosticsWindow(AppSettings settings)
    {
        InitializeComponent();
        _vm = new DiagnosticsViewModel(settings);
        DataContext = _vm;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => _vm.RefreshTail();
        _timer.Start();

        // Stopping the timer on close means the view model is no longer polled once the window is
        // gone.
        Closed += (_, _) => _timer.Stop();
        _vm.PropertyChanged += OnVmChanged;
    }

    private void OnOpenFile(object sender, RoutedEventArgs e) => _vm.OpenSelected();
    private void OnOpenLogFolder(object sender, RoutedEventArgs e) => _vm.OpenLogFolder();
    private void OnRefresh(object sender, RoutedEventArgs e) => _vm.Refresh();
    private void OnCreateBundle(object sender, RoutedEventArgs e) => _vm.CreateBundle();

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Tail changes scroll the box; other property updates leave the scroll position
        // alone.
        if (e.PropertyName == nameof(DiagnosticsViewModel.Tail))
            TailBox.ScrollToEnd();
    }
}
