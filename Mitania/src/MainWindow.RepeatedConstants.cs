/*
 * Shared constants for the window's partial class: the millimetres-per-inch factor, the raster
 * pixel and path caps, list and shape limits, the default stroke thickness, and the UI preferences
 * field.
 */
using System.Windows;
using System.Windows.Controls;

namespace Mitania;

public partial class MainWindow : Window
{
    private const double SvgMillimetresPerInch = 25.4;
    private const int MultiLaserMaximumWorkspaces = 10;
    private const int RasterEngraveMaxProcessingSide = 12000;
    private const int RasterEngraveInternalPathLimit = 100000;
    private const int AbsoluteMaximumRecentEntries = 50;
    private const int MaximumFavoriteFolders = 20;
    private const int ShapeCornerMaximumPointCount = 256;
    private const int MaxTextWaveNodeCount = 12;
    private const double DefaultWorkspaceStrokeThickness = 0.6;
    private readonly UiPreferences _uiPreferences;
}
