// Stand-in for the maker's DP_Taskbar library (not served): the DP_Taskbar.dll that the start check in
// MainWindow.xaml.cs asks for. PridaTix uses none of its types (the tray window MainNotifyWindow is
// PridaTix's own), so this assembly holds no types.
