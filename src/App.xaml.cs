using System.Windows;

namespace PolicyEditor;

public partial class App : Application { }
