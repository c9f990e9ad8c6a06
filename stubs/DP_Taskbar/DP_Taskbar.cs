// Stand-in for the maker's DP_Taskbar library (not served). PridaTix imports the namespace but uses none of
// its types (the tray window MainNotifyWindow is PridaTix's own); DP_Taskbar.dll only has to exist for the
// start check in MainWindow.xaml.cs, so this assembly holds no types.
