/*
 * Two sealed records with value equality carry identical fields: a page annotation, the render
 * width, height and rotation, an annotation index and an object number.
 */
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using System.Windows;

namespace KillerPDF.Services;

public sealed record OverlayWriteRecord(
    PageAnnotation Annotation,
    int RenderWidth,
    int RenderHeight,
    int Rotation,
    int AnnotationIndex,
    int ObjectNumber);

public sealed record OverlayRecord(
    PageAnnotation Annotation,
    int RenderWidth,
    int RenderHeight,
    int Rotation,
    int AnnotationIndex,
    int ObjectNumber);
