using System.Windows.Controls;

namespace PridaTix
{
    /// <summary>Header of the contact card: name and e-mail address of the DataContext (ContactInfo).</summary>
    public partial class ContactHeader : UserControl
    {
        public ContactHeader()
        {
            InitializeComponent();
        }
    }
}
