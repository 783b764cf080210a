/*
 * Names the selectable accent colours as one enum.
 */
using System.Windows;

namespace KillerPDF.Services;

public enum Accent { Green, Red, Blue, Purple, Orange, Teal, Yellow, Magenta }
