/*
 * Turns the window's current tool state into two strings: a fixed identifier built from
 * _currentTool plus its measurement and regular-shape sub-modes, and a readable label read from
 * CurrentToolTextBlock. The two methods only read window fields, so they can be called in any
 * order.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private string GetMobileRemoteActiveToolId()
        {
            // Guarded arms are checked top to bottom, so with both measurement flags set the angle
            // id wins, and star kinds win over the side count; a regular polygon with an unlisted
            // side count such as 4 or 7 yields "shape.rectangle", and any unmatched tool yields
            // "tool.select".
            return _currentTool switch
            {
                MainWindow.WorkspaceTool.Select => "tool.select",
                MainWindow.WorkspaceTool.Pan => "tool.pan",
                MainWindow.WorkspaceTool.Rectangle => "shape.rectangle",
                MainWindow.WorkspaceTool.Circle => "shape.circle",
                MainWindow.WorkspaceTool.Ellipse => "shape.ellipse",
                MainWindow.WorkspaceTool.Line => "tool.line",
                MainWindow.WorkspaceTool.Text => "tool.text",
                MainWindow.WorkspaceTool.Scissor => "tool.scissor",
                MainWindow.WorkspaceTool.Nodes => "tool.nodes",
                MainWindow.WorkspaceTool.Measure when _directAngleMeasurementActive => "tool.measure.angle",
                MainWindow.WorkspaceTool.Measure when _automaticLineMeasurementActive => "tool.measure.auto",
                MainWindow.WorkspaceTool.Measure => "tool.measure",
                MainWindow.WorkspaceTool.RegularPolygon when _regularShapeKind == MainWindow.RegularShapeKind.Star => "shape.star",
                MainWindow.WorkspaceTool.RegularPolygon when _regularShapeKind == MainWindow.RegularShapeKind.DoubleStar => "shape.double-star",
                MainWindow.WorkspaceTool.RegularPolygon => _regularPolygonSides switch
                {
                    3 => "shape.triangle",
                    5 => "shape.pentagon",
                    6 => "shape.hexagon",
                    8 => "shape.octagon",
                    10 => "shape.decagon",
                    _ => "shape.rectangle"
                },
                _              => "tool.select"
            };
        }

        private string GetMobileRemoteActiveToolLabel()
        {
            // A missing text block gives an empty string, which lacks the prefix and is returned
            // unchanged.
            string text = CurrentToolTextBlock?.Text ?? string.Empty;
            string prefix = Loc.T("Strumento: ");
            // The comparison ignores case, so if Loc.T returns "Strumento: ", the text "STRUMENTO:
            // Pan" yields "Pan"; text without the prefix is returned whole.
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }

            return text.Substring(prefix.Length);
        }
    }
}
