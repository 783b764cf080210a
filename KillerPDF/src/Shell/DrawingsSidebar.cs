/*
 * Enums for the sidebar's panels and the sides it can dock to.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using KillerPDF.Controls;

namespace KillerPDF.Shell;

internal enum SidebarPanel { Pages, Outlines, Comments, Attachments, Layers, Signatures, DocumentTools }

internal enum SidebarSide { Left, Right, Top, Bottom }
