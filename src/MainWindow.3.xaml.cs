using System.Windows;

namespace ModelViewer;

public partial class MainWindow : Window
{
}
