using System.Collections.Concurrent;
using System.IO.Compression;
using System.Windows;

namespace KillerPDF.Localization;
