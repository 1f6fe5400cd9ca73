using System.Runtime.InteropServices;

namespace Mitania.Tests;

/// <summary>A fact that needs OpenCV's native runtime, which is served here for linux-x64 only.</summary>
public sealed class OpenCvFactAttribute : FactAttribute
{
    public OpenCvFactAttribute()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            Skip = "OpenCV's native runtime (OpenCvSharp4.official.runtime.linux-x64) is served for x64 only";
        }
    }
}
