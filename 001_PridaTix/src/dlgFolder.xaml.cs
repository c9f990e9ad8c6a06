/*
 * Modal dialog for naming a folder and choosing its type and storage path, scaled to the
 * application's zoom setting. The constructor captures the window's designed size before setting
 * ScaleValue, because the setter multiplies that stored size to resize the window. The type and
 * path-type selectors resize grid rows to show or hide the path inputs. OK and Enter share one
 * validation routine, and only a valid name sets DialogResult to true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PridaTix {
public partial class dlgFolder : Window {
// WITH PROPERTIES (pay attention!!!)
public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", 
typeof(double), typeof(dlgFolder), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
/// <summary>
/// Base size for scaling; the constructor replaces these defaults with the XAML size before any
/// scale is applied.
/// </summary>
private double OrgWidth = 250;
private double OrgHeight = 640;
public dlgFolder() {
    InitializeComponent();
    // The extra 30 is added before capturing OrgHeight, so every scaled height includes it.
    Height += 30;
    OrgWidth = Width;
    OrgHeight = Height;
    ScaleValue = App.AppScale/100d;
    // The path-type selector is dimmed to half opacity and takes neither focus nor clicks.
    if (App.ks23) { // ограничить плательщиков с режимом 23КС
        FolderPathType.Opacity = 0.5;
        FolderPathType.IsEnabled = false;
        FolderPathType.IsHitTestVisible = false;
    }
}
private static object OnCoerceScaleValue(DependencyObject o, object value) {
    dlgFolder mainWindow = o as dlgFolder;
    if (mainWindow != null)
        return mainWindow.OnCoerceScaleValue((double)value);
    else
        return value;
}
private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
    dlgFolder mainWindow = o as dlgFolder;
    if (mainWindow != null)
        mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
}
/// <summary>
/// Coercion maps NaN to 1 and clamps anything smaller to 0.1, e.g. 0.05 becomes 0.1.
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
        // At scale 1 the window keeps its XAML size and nothing is set.
        if (value == 1d) return; // нулевое изменение не отрабатываем
        SetValue(ScaleValueProperty, value);
        ApplicationScaleTransform.ScaleX = value;
        ApplicationScaleTransform.ScaleY = value;
        // Example: AppScale 150 gives 1.5, so a width of 250 becomes 375, unless that reaches the
        // desktop width, which then caps it.
        double valW = OrgWidth * value;
        double valH = OrgHeight * value;
        if (valW >= App.deskWidth) valW = App.deskWidth; // предотвращение выхода размера за пределы рабочего стола
        if (valH >= App.deskHeight) valH = App.deskHeight; // предотвращение выхода размера за пределы рабочего стола
        Width = valW;
        Height = valH;
    }
}
#region События
private void btnOk_Click(object sender, RoutedEventArgs e) {btnOk_Click();}
private void btnOk_Click() { // сохранить и закрыть
    // The name is cleaned first, so the empty check also rejects input made only of disallowed
    // characters.
    FolderName.Text = App.FileNameFromString(FolderName.Text);
    if (FolderName.Text.Length == 0) {
        App.InformDialogue("Внимание!", "Задайте имя папки!");
        return;
    }
    if (App.IsSystemFolder(FolderName.Text) || App.UnprintableExists(FolderName.Text)) {
        App.InformDialogue("Внимание!", "Измените название папки на другое!");
        return;
    }
    // Setting DialogResult on a window opened with ShowDialog closes it and hands true back to the
    // caller.
    DialogResult = true;
}
private void RibbonWindow_KeyDown(object sender, KeyEventArgs e) {
    try {
        base.OnKeyDown(e);
        switch (e.Key) {
        // Enter runs the same validation as the OK button.
        case Key.Return:   btnOk_Click(); break;
        case Key.Escape:   Close();       break;
        }
    } catch {}
}
private void FolderType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
    try {
        int change = 1;
        // Type indices 7 and 8 collapse the type-path row to zero star height; every other index
        // gives it one star.
        switch (FolderType.SelectedIndex) {
        case 7:   change = 0;   break;
        case 8:   change = 0;   break;
        }
        rowTypePath.Height = new GridLength((double)change,GridUnitType.Star);
    } catch {}
}
private void FolderPathType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
    try {
        // The selected index becomes the star weight, so index 0 hides the path row and index 2
        // gives it double weight.
        rowPath.Height = new GridLength((double)FolderPathType.SelectedIndex, GridUnitType.Star);
    } catch {}
}
private void btnBrowse_Click(object sender, RoutedEventArgs e) {
    string FolderOut = App.dlgFolderPath(new System.Windows.Interop.WindowInteropHelper(this).Handle, "Путь для хранения файлов данных...") + @"\"; // выбор и обработка результата обзора папки 
    // An empty browse result becomes a lone backslash, and its length of 1 returns here.
    if (FolderOut.Length < 3) return;
    if (System.IO.Directory.Exists(FolderOut)) FolderPath.Text = FolderOut;
}
private void FolderName_TextChanged(object sender, TextChangedEventArgs e) {
    string Text0 = FolderName.Text;
    string Text1 = App.FileNameFromString(Text0);
    // Text is written back only when it changed, because writing it raises TextChanged again and
    // would otherwise recurse.
    if (Text0 != Text1) FolderName.Text = Text1;    
}
private void RibbonWindow_Closed(object sender, EventArgs e) { // выполняется при закрытии
    try {
        GC.Collect();
        GC.WaitForPendingFinalizers();
    } catch (Exception Ex) {
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №459:   " + Ex.Message);
    }
}
private void help_executed(object sender, ExecutedRoutedEventArgs e) {
    // Only the part of the type name after the first dot is passed, e.g. "PridaTix.dlgFolder"
    // gives "dlgFolder".
    App.ShowHelp((this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1)));
}
private void help_Click(object sender, RoutedEventArgs e) {help_executed(sender, null);}
private void btnCancel_Click(object sender, RoutedEventArgs e) {
    try {
        // Setting DialogResult throws unless the window was shown with ShowDialog, so Close sits
        // in its own try and still runs.
        DialogResult = false; // установить результат по нажатию какой кнопки   
    } catch (Exception Ex) { 
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №460:   " + Ex.Message);
    }
    try {
        Close();   
    } catch (Exception Ex1) {
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №461:   " + Ex1.Message);
    }
}
#endregion
}
}
