// Usings every file of the app shares. System.IO is one the WPF SDK leaves out; Path names
// System.IO.Path, which System.Windows.Shapes.Path would otherwise hide.
global using System;
global using System.Windows;
global using System.Windows.Media;
global using System.Windows.Shapes;
global using System.Windows.Controls;
global using System.Windows.Input;
global using ObreVia.Foundation;
global using ObreVia.Resources;
global using System.IO;
global using Path = System.IO.Path;
