using System.Windows;

namespace Alrator.CloudbowTool {
    public partial class App : Application {
    }
}
