/*
 * Zoom modes: fit the page width, fit the whole page, or a custom scale.
 */
using System.Windows;
using ObreVia.Engine;
using D = ObreVia.Document;

namespace ObreVia.Viewer;

public enum ZoomMode { FitWidth, FitPage, Custom }
