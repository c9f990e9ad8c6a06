/*
 * Modal dialog for picking folders from a themed list, scaled the same way as the other folder
 * dialog. The constructor applies the main form's theme to the list, stores the designed size and
 * then sets ScaleValue, which resizes the window from that stored size. OK returns true only when
 * at least one item is selected, while Escape and the No button close it without a result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace PridaTix {
public partial class dlgFolderOpen : Window {
// WITH PROPERTIES (pay attention!!!)
public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", 
typeof(double), typeof(dlgFolderOpen), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
private double OrgWidth = 250;
private double OrgHeight = 640;
public dlgFolderOpen() {
    InitializeComponent();
    // The theme comes from the main form's current setting, so App.mainform must already exist
    // when this dialog is built.
    StyleManager.SetTheme(FolderList, App.mainform.telerik); // применить тему оформления из настроек
    OrgWidth = Width;
    OrgHeight = Height;
    ScaleValue = App.AppScale/100d;
}
private static object OnCoerceScaleValue(DependencyObject o, object value) {
    dlgFolderOpen mainWindow = o as dlgFolderOpen;
    if (mainWindow != null)
        return mainWindow.OnCoerceScaleValue((double)value);
    else
        return value;
}
private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
    dlgFolderOpen mainWindow = o as dlgFolderOpen;
    if (mainWindow != null)
        mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
}
/// <summary>
/// NaN becomes 1 and values below 0.1 are raised to 0.1.
/// </summary>
protected virtual double OnCoerceScaleValue(double value) {
    if (double.IsNaN(value)) return 1.0d;
    value = Math.Max(0.1, value);
    return value;
}
protected virtual void OnScaleValueChanged(double oldValue, double newValue) {}
public double ScaleValue {
    get { return (double)GetValue(ScaleValueProperty); }
    set {
        if (value == 1d) return; // нулевое изменение не отрабатываем
        SetValue(ScaleValueProperty, value);
        ApplicationScaleTransform.ScaleX = value;
        ApplicationScaleTransform.ScaleY = value;
        // Scaled size is capped at the desktop size; at 1.25 a height of 640 becomes 800 when the
        // desktop is taller.
        double valW = OrgWidth * value;
        double valH = OrgHeight * value;
        if (valW >= App.deskWidth) valW = App.deskWidth; // предотвращение выхода размера за пределы рабочего стола
        if (valH >= App.deskHeight) valH = App.deskHeight; // предотвращение выхода размера за пределы рабочего стола
        Width = valW;
        Height = valH;
    }
}

private void RibbonWindow_KeyDown(object sender, KeyEventArgs e) {
    try {
        base.OnKeyDown(e);
        switch (e.Key) {
        case Key.Escape:   Close();   break;
        }
    } catch {}
}
private void btnOk_Click(object sender, RoutedEventArgs e) {
    // An empty selection keeps the dialog open after the warning.
    if (FolderList.SelectedItems.Count() == 0) {
        App.WarningDialogue("Не выбрана ни одна папка!");
        return;
    }
    DialogResult = true;
}
/// <summary>
/// Closing without setting DialogResult makes ShowDialog return false to the caller.
/// </summary>
private void btnNo_Click(object sender, RoutedEventArgs e) {Close();}
}
}
