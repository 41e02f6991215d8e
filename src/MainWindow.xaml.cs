/*
 * Code-behind for the main window; it only loads its XAML.
 */
using System.Windows;

namespace DalbeVik.Windows
{
  public partial class MainWindow : Window
  {
    public MainWindow()
    {
      InitializeComponent();
    }
  }
}
