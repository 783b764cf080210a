/*
 * Declares COM interfaces through source-generated interop, together with the enums used at the
 * Windows boundaries. With GeneratedComInterface, the interfaces must be partial so the generator
 * can add their marshalling code. The GUID on each interface is the identifier that COM matches
 * when it queries for it. The enums give names to outcomes such as bookmark drop places, save
 * refusals, page-deletion problems, protection answers and scanner states.
 */
using System;
using System.IO.Compression;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KillerPDF.Features;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Security;
using KillerPDF.Services.Signing;

namespace KillerPDF.Services;

[GeneratedComInterface]
[Guid("00000001-0000-0000-C000-000000000046")]
internal partial interface IClassFactory
{
    /// <summary>
    /// PreserveSig makes the raw HRESULT come back as an int instead of being turned into an
    /// exception, so callers must check it.
    /// </summary>
    [PreserveSig]
    unsafe int CreateInstance(nint outer, Guid* iid, nint* instance);

    [PreserveSig]
    int LockServer(int keepLoaded);
}

[GeneratedComInterface]
[Guid("7F9185B0-CB92-43C5-80A9-92277A4F7B54")]
internal partial interface IExecuteCommand
{
    [PreserveSig]
    int SetKeyState(uint keyState);

    [PreserveSig]
    int SetParameters(nint parameters);

    [PreserveSig]
    int SetPosition(long point);

    [PreserveSig]
    int SetShowWindow(int show);

    [PreserveSig]
    int SetNoShowUI(int noShowUi);

    [PreserveSig]
    int SetDirectory(nint directory);

    /// <summary>
    /// Execute is separate from the setters above it.
    /// </summary>
    [PreserveSig]
    int Execute();
}

[GeneratedComInterface]
[Guid("1C9CD5BB-98E9-4491-A60F-31AACC72B83C")]
internal partial interface IObjectWithSelection
{
    [PreserveSig]
    int SetSelection(nint array);

    [PreserveSig]
    unsafe int GetSelection(Guid* iid, nint* result);
}

/// <summary>
/// InsideFirst is separate from Inside, so a drop can target the start of a bookmark's children
/// rather than just inside it.
/// </summary>
internal enum BookmarkDropPlace
{
    Before,
    After,
    Inside,
    InsideFirst
}

internal enum DamagedSaveRefusal
{
    Encrypted,
    Signed,
    Certified,
    UsageRights
}

internal enum DeletePagesProblem
{
    /// <summary>
    /// None is the zero default, so an unset value reads as no problem.
    /// </summary>
    None,
    InvalidRange,
    KeepOnePage
}

internal enum PageColorMode
{
    Color,
    Grayscale,
    BlackAndWhite
}

internal enum PageDragAnswer
{
    Allowed,
    AskOwner,
    Refused
}

internal enum PageSplitMode
{
    EveryPage,
    EveryN
}

/// <summary>
/// Pending lies between Reopened and NotOpened for a reopen that has not yet resolved.
/// </summary>
internal enum ProtectedReopen
{
    Reopened,
    Pending,
    NotOpened
}

internal enum ProtectionAnswer
{
    Allowed,
    Canceled,
    Refused
}

internal enum RecoveryRoute
{
    Plain,
    UnderItsEncryption,
    NotWritten
}

public enum ReplacementLayer
{
    Group,
    Cover,
    Text
}

internal enum ScanTone
{
    Color,
    Grayscale,
    BlackAndWhite
}

internal enum ScannerStatus
{
    Reported,
    NotClosed,
    NotStarted
}

public enum WatchedFolderJobStatus
{
    Waiting,
    Processing,
    Completed,
    Failed
}
