using System.IO.Pipes;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace KillerPDF.Signing;
