using System.Windows;
using Microsoft.Win32;

namespace ObreVia.Foundation;
