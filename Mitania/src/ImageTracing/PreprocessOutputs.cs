/*
 * Two holders pair OpenCV Mat masks with a working width and height and per-axis scale values,
 * which are only stored here. Each holder's Dispose releases the Mats passed to its constructor,
 * so whoever builds one hands those Mats over to it and must not use them after the holder is
 * disposed.
 */
using OpenCvSharp;
using System;

namespace Mitania.ImageTracing
{
    /// <summary>
    /// Carries an outer mask and a detail mask together; Dispose releases the outer mask and then
    /// the detail mask.
    /// </summary>
    internal sealed class DetailPreprocessOutput : IDisposable
    {
        public DetailPreprocessOutput(Mat outerMask, Mat detailMask, int workingWidth, int workingHeight, double scaleToSourceX, double scaleToSourceY)
        {
            OuterMask = outerMask;
            DetailMask = detailMask;
            WorkingWidth = workingWidth;
            WorkingHeight = workingHeight;
            ScaleToSourceX = scaleToSourceX;
            ScaleToSourceY = scaleToSourceY;
        }

        public Mat OuterMask { get; }
        public Mat DetailMask { get; }
        public int WorkingWidth { get; }
        public int WorkingHeight { get; }
        public double ScaleToSourceX { get; }
        public double ScaleToSourceY { get; }

        public void Dispose()
        {
            OuterMask.Dispose();
            DetailMask.Dispose();
        }
    }

    /// <summary>
    /// Single-mask variant; Dispose releases only BinaryMask, since the other members are plain
    /// values.
    /// </summary>
    internal sealed class PreprocessOutput : IDisposable
    {
        public PreprocessOutput(Mat binaryMask, int workingWidth, int workingHeight, double scaleToSourceX, double scaleToSourceY)
        {
            BinaryMask = binaryMask;
            WorkingWidth = workingWidth;
            WorkingHeight = workingHeight;
            ScaleToSourceX = scaleToSourceX;
            ScaleToSourceY = scaleToSourceY;
        }

        public Mat BinaryMask { get; }
        public int WorkingWidth { get; }
        public int WorkingHeight { get; }
        public double ScaleToSourceX { get; }
        public double ScaleToSourceY { get; }

        public void Dispose()
        {
            BinaryMask.Dispose();
        }
    }
}
