using System.Windows;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Resources;

namespace ObreVia.Viewer;

/// <summary>
/// How you move and resize markup.
/// </summary>
public enum Handle { TopLeft, TopRight, BottomLeft, BottomRight }
