using System.Windows;

namespace FenneMex;

public partial class App : Application
{
}
