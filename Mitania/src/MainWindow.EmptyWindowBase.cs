using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using OpenCvSharp;
using Path = System.IO.Path;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
}
