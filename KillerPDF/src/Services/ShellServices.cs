/*
 * Shell-wide enums for unlock results, themes, locales, launch surfaces, session restore and the
 * action taken on Enter in text. Theme and Locale use implicit numbering.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using KillerPDF.Controls;
using KillerPDF.Features.About;
using KillerPDF.Signing;
using KillerPDF.Services.Signing;
using KillerPDF.Shell;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;
using KillerPdf.Engine.Security;

namespace KillerPDF.Services;

internal enum UnlockOutcome { Unlocked, WrongPassword, Failed }

/// <summary>
/// Values are implicit, so inserting a theme shifts the numeric value of every theme after it.
/// </summary>
public enum Theme { Dark, Light, Black, SE98, Blood, Greed, Cyanotic, Ectoplasm, Decay, Mourning, Sepulchre, Delirium, Malaise, TrashPolka }

/// <summary>
/// The order here is not alphabetical, and moving a member changes its numeric value.
/// </summary>
internal enum Locale
{
    EnUS,
    Bn,
    CsCZ,
    De,
    Es,
    Fr,
    HuHU,
    ItIT,
    JaJP,
    KkKZ,
    PlPL,
    RuRU,
    NbNO,
    PtBR,
    TrTR,
    UkUA,
    ViVN,
    ZhCN,
    ZhTW,
    SlSI,
    SvSE,
    KoKR
}

internal enum LaunchSurface { Window, CommandLine, PreviewHandler, StartupSmoke }

/// <summary>
/// SessionRestoreMode is the setting, while SessionRestoreAction is the result, where None means no
/// restore.
/// </summary>
internal enum SessionRestoreAction { None, Silent, Ask }

internal enum SessionRestoreMode { Ask, Always, Never }

internal enum TextEnterAction { None, NewLine, Commit }
