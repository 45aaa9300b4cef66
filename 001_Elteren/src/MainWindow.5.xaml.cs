using System.Windows;

namespace Elteren;

public sealed partial class MainWindow : Window
{
}
