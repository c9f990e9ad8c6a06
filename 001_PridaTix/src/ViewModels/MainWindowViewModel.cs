namespace PridaTix.ViewModels
{
    /// <summary>DataContext of the sound recorder window; its XAML binds nothing to it.</summary>
    public class MainWindowViewModel
    {
    }
}
