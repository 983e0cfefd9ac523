namespace Saw2Launcher;
public partial class App : System.Windows.Application {
}
