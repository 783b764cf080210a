/*
 * Turns the engine's structured PDF analysis results into indented plain-text reports: print
 * production boxes, separation plates, layers, portfolios, signatures, structural comparisons,
 * navigation findings, preflight, accessibility, data merge and macro runs. Each report method
 * creates its own private Text writer, appends one formatted line per item through resource keys,
 * and returns the trimmed text. Keys are resolved by a lookup the caller passes in. Without one,
 * they come from the WPF application resources, with the key itself as fallback. Values are
 * formatted with the given culture or the current one. Preflight codes pass through PreflightKey,
 * PreflightMessage and PreflightArgument, which map a dotted code to a resource key and reformat
 * its string arguments.
 */
using System.Text;
using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Signing;

namespace KillerPDF.Services;

/// <summary>Localizes structured analysis reports without changing their stable content model.</summary>
internal static class LocalizedReports
{
    /// <summary>
    /// Codes whose localized text takes the finding's free-text message as its only argument. For
    /// these, PreflightMessage passes OneLine(message) instead of the finding's arguments, and
    /// PreflightArgumentCount reports 1. Every entry is also in KnownPreflightCodes, so
    /// PreflightKey always finds a key for it.
    /// </summary>
    internal static readonly string[] PreflightDetailCodes =
        ["PageBoxes.InvalidPageTree", "PageBoxes.InvalidBox", "OutputIntent.Invalid",
         "ImageResolution.PageUnreadable", "FontEmbedding.Invalid", "Transparency.Invalid",
         "ColorUsage.Invalid", "ColorUsage.InvalidIccProfile", "OptionalContent.Invalid", "Metadata.Invalid",
         "Attachment.Invalid", "Measurement.InvalidAnnotations", "Measurement.Invalid",
         "Conformance.InvalidMetadata"];

    /// <summary>
    /// Codes with a dedicated resource, matched by ordinal, case-sensitive lookup. PreflightKey
    /// adds the prefix Str_Rep_Pre_ and replaces dots with underscores, so "OutputIntent.Missing"
    /// becomes "Str_Rep_Pre_OutputIntent_Missing". A code added here needs that resource, or the
    /// default lookup prints the bare key.
    /// </summary>
    internal static readonly HashSet<string> KnownPreflightCodes = new(StringComparer.Ordinal)
    {
        "DocumentChecksUnavailable",
        "PageBoxes.InvalidPageTree", "PageBoxes.CropOutsideMediaBox", "PageBoxes.BleedOutsideMediaBox",
        "PageBoxes.TrimOutsideMediaBox", "PageBoxes.ArtOutsideMediaBox", "PageBoxes.InvalidBox",
        "OutputIntent.Missing", "OutputIntent.Empty", "OutputIntent.MissingProfile", "OutputIntent.Invalid",
        "ImageResolution.PageUnreadable", "ImageResolution.Unknown", "ImageResolution.BelowMinimum",
        "FontEmbedding.Invalid", "FontEmbedding.NotEmbedded",
        "Transparency.Invalid", "Transparency.GraphicsState", "Transparency.ImageSoftMask",
        "Transparency.Group",
        "ColorUsage.DeviceRgb", "ColorUsage.InkCoverageAboveMaximum", "ColorUsage.Invalid",
        "ColorUsage.Overprint", "ColorUsage.SpotColor", "ColorUsage.InvalidIccProfile",
        "OptionalContent.LayerState", "OptionalContent.Invalid",
        "Metadata.MissingTitle", "Metadata.MissingAuthor", "Metadata.MissingSubject",
        "Metadata.MissingKeywords", "Metadata.Invalid",
        "Attachment.Invalid", "Attachment.UnsafeFileName", "Attachment.ExecutableFileName",
        "Attachment.ExecutableContent", "Attachment.EncryptedContent", "Attachment.SizeMismatch",
        "Attachment.ChecksumMismatch",
        "Measurement.InvalidAnnotations", "Measurement.Calibration", "Measurement.Invalid",
        "Conformance.UnsupportedPdfA", "Conformance.PdfAEncrypted", "Conformance.UnsupportedPdfUa",
        "Conformance.PdfXEncrypted", "Conformance.PdfXValidationUnavailable",
        "Conformance.InvalidMetadata"
    };

    /// <summary>
    /// For each code, the argument positions that hold numbers written in invariant culture.
    /// PreflightArgument reparses these and prints them rounded in the report culture. For
    /// "Measurement.Calibration", index 1 is not listed and stays plain text.
    /// </summary>
    private static readonly Dictionary<string, int[]> NumericArguments = new(StringComparer.Ordinal)
    {
        ["ImageResolution.BelowMinimum"] = [0, 1, 2],
        ["ColorUsage.InkCoverageAboveMaximum"] = [0, 1],
        ["Measurement.Calibration"] = [0, 2]
    };

    /// <summary>
    /// Returns the string resource from the running WPF application. It returns the key itself when
    /// there is no application, or when the resource is missing or is not a string, so a missing
    /// translation shows its key instead of failing.
    /// </summary>
    private static string Default(string key)
        => System.Windows.Application.Current?.TryFindResource(key) is string value ? value : key;

    /// <summary>
    /// Writes a summary line with page, colorant and output-intent counts. Then come each page's
    /// heading and its five boxes at indent 2, followed by colorants and output intents at indent
    /// 1.
    /// </summary>
    internal static string PrintProduction(
        PdfPrintProductionReport report,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        f.Line(0, "Str_Rep_PP_Summary", report.Pages.Count, report.Colorants.Count,
            report.OutputIntents.Count);
        foreach (var page in report.Pages)
        {
            // Page indexes are 0-based in the report model and shown 1-based, so index 0 prints as
            // page 1.
            f.Line(1, "Str_Rep_PageHeading", page.PageIndex + 1);
            // MediaBox is always labeled as effective. Each other box says whether the page sets
            // it explicitly or inherits it.
            Box("MediaBox", page.MediaBox, "Str_Rep_PP_Effective");
            Box("CropBox", page.CropBox, page.HasExplicitCropBox ? "Str_Rep_PP_Explicit" : "Str_Rep_PP_Inherited");
            Box("BleedBox", page.BleedBox, page.HasExplicitBleedBox ? "Str_Rep_PP_Explicit" : "Str_Rep_PP_Inherited");
            Box("TrimBox", page.TrimBox, page.HasExplicitTrimBox ? "Str_Rep_PP_Explicit" : "Str_Rep_PP_Inherited");
            Box("ArtBox", page.ArtBox, page.HasExplicitArtBox ? "Str_Rep_PP_Explicit" : "Str_Rep_PP_Inherited");
        }
        foreach (var colorant in report.Colorants)
            f.Line(1, colorant.IsProcess ? "Str_Rep_ProcessColorant" : "Str_Rep_SpotColorant",
                colorant.Name, Pages(colorant.PageIndexes));
        foreach (var intent in report.OutputIntents)
            f.Line(1, "Str_Rep_PP_OutputIntent", OneLine(intent.OutputConditionIdentifier), intent.Subtype,
                intent.Profile.ColorSpace, intent.Profile.ComponentCount, intent.Profile.Data.Length);
        return f.ToString();

        // Each coordinate and size passes through Number, so 595.276 prints as 595.28 and 842 as
        // 842, in the report culture.
        void Box(string name, PdfPageBoxBounds box, string sourceKey)
            => f.Line(2, "Str_Rep_PP_Box", name, f.Number(box.Left), f.Number(box.Bottom),
                f.Number(box.Right), f.Number(box.Top), f.Number(box.Width), f.Number(box.Height),
                f.Loc(sourceKey));
    }

    internal static string SeparationPreview(
        PdfSeparationPreview preview,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        // Writes a plate and page count, then one line per plate with its pages, then one line per
        // page naming its plates.
        f.Line(0, "Str_Rep_Sep_Summary", preview.Plates.Count, preview.Pages.Count);
        foreach (var plate in preview.Plates)
            f.Line(1, plate.IsProcess ? "Str_Rep_ProcessPlate" : "Str_Rep_SpotPlate",
                plate.Name, Pages(plate.PageIndexes));
        foreach (var page in preview.Pages)
            f.Line(1, "Str_Rep_PageValue", page.PageIndex + 1,
                page.PlateNames.Count == 0 ? f.Loc("Str_Rep_Sep_NoPlates") : string.Join(", ", page.PlateNames));
        return f.ToString();
    }

    internal static string Layers(
        PdfOptionalContentInfo layers,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        // Writes the group count and groups, then the configuration count and configurations, each
        // with its object-number lists indented beneath.
        f.Line(0, "Str_Rep_Layers_Count", layers.Groups.Count);
        foreach (var group in layers.Groups)
            f.Line(1, "Str_Rep_Layers_Group", group.Name, group.ObjectNumber, group.Generation,
                f.Loc(group.IsInitiallyVisible ? "Str_Rep_Visible" : "Str_Rep_Hidden"),
                f.Loc(group.IsLocked ? "Str_Rep_Locked" : "Str_Rep_Unlocked"),
                Tri(group.IsVisibleWhenPrinting), Tri(group.IsVisibleWhenExporting));
        f.Line(0, "Str_Rep_Layers_Configs", layers.Configurations.Count);
        foreach (var config in layers.Configurations)
        {
            f.Line(1, config.IsDefault ? "Str_Rep_Layers_Default" : "Str_Rep_Layers_Alternate",
                config.Name ?? f.Loc("Str_Rep_Unnamed"),
                f.Loc(config.BaseState switch
                {
                    PdfOptionalContentBaseState.Off => "Str_Rep_BaseState_Off",
                    PdfOptionalContentBaseState.Unchanged => "Str_Rep_BaseState_Unchanged",
                    _ => "Str_Rep_BaseState_On"
                }));
            // The creator line is written only when the creator has non-whitespace text.
            if (!string.IsNullOrWhiteSpace(config.Creator))
                f.Line(2, "Str_Rep_Layers_Creator", config.Creator!);
            f.Line(2, "Str_Rep_Layers_VisibleObjects", Numbers(config.VisibleGroupObjectNumbers));
            f.Line(2, "Str_Rep_Layers_LockedObjects", Numbers(config.LockedGroupObjectNumbers));
            // Display order passes sort: false, so groups stay in the sequence the configuration
            // lists them. The visible and locked sets above are sorted ascending.
            f.Line(2, "Str_Rep_Layers_DisplayOrder", Numbers(config.DisplayOrderGroupObjectNumbers, sort: false));
        }
        return f.ToString();

        // Maps an optional flag's three states: true to visible, false to hidden, null to
        // unspecified.
        string Tri(bool? value)
            => f.Loc(value == true ? "Str_Rep_Visible" : value == false ? "Str_Rep_Hidden" : "Str_Rep_Unspecified");

        string Numbers(IEnumerable<int> values, bool sort = true)
        {
            // Object numbers are sorted ascending unless sort is false, which keeps the given
            // order, and shown in the report culture. An empty set prints the localized "none" text.
            var text = string.Join(", ", (sort ? values.Order() : values).Select(value => f.Integer(value)));
            return text.Length == 0 ? f.Loc("Str_Rep_None") : text;
        }
    }

    internal static string Portfolio(
        PdfCollectionInfo? collection,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        // A null collection produces only the "no portfolio" line.
        if (collection == null)
        {
            f.Line(0, "Str_Rep_Portfolio_None");
            return f.ToString();
        }

        var view = collection.View switch
        {
            PdfCollectionView.Details => "Str_Rep_View_Details",
            PdfCollectionView.Tile => "Str_Rep_View_Tile",
            PdfCollectionView.Hidden => "Str_Rep_View_Hidden",
            _ => "Str_Rep_View_Unknown"
        };
        var viewText = f.Loc(view);
        // Only for the Unknown view is the raw view name from the file appended, in parentheses
        // after the localized unknown text. A null raw name adds nothing.
        if (collection.View == PdfCollectionView.Unknown && collection.RawViewName != null)
            viewText += " (" + collection.RawViewName + ")";
        f.Line(0, "Str_Rep_Portfolio_View", viewText);
        f.Line(0, "Str_Rep_Portfolio_Initial", collection.InitialDocument ?? f.Loc("Str_Rep_None"));
        f.Line(0, "Str_Rep_Portfolio_Fields", collection.Fields.Count);
        foreach (var field in collection.Fields)
        {
            var subtype = field.Subtype ?? f.Loc("Str_Rep_Unspecified");
            var visible = f.Loc(field.IsVisible ? "Str_Rep_Visible" : "Str_Rep_Hidden");
            var editable = f.Loc(field.IsEditable ? "Str_Rep_Editable" : "Str_Rep_ReadOnly");
            // A field with an explicit order uses a separate format that has one more argument for
            // that order.
            if (field.Order is int order)
                f.Line(1, "Str_Rep_Portfolio_FieldOrder", field.Key, field.DisplayName, subtype,
                    visible, editable, order);
            else
                f.Line(1, "Str_Rep_Portfolio_Field", field.Key, field.DisplayName, subtype,
                    visible, editable);
        }
        f.Line(0, "Str_Rep_Portfolio_Sort", collection.Sort.Count);
        foreach (var sort in collection.Sort)
            f.Line(1, "Str_Rep_KeyValue", sort.Key,
                f.Loc(sort.Ascending ? "Str_Rep_Ascending" : "Str_Rep_Descending"));
        f.Line(0, "Str_Rep_Portfolio_Folders", collection.Folders.Count);
        foreach (var folder in collection.Folders)
        {
            // Folder depth drives the indentation. A depth-0 folder sits at indent 1 (two spaces)
            // and a depth-2 folder at indent 3 (six spaces). Its description goes one level
            // deeper.
            f.Line(folder.Depth + 1, "Str_Rep_Portfolio_Folder", folder.Name, folder.Id, folder.ObjectNumber);
            if (!string.IsNullOrWhiteSpace(folder.Description))
                f.Line(folder.Depth + 2, "Str_Rep_Portfolio_Description", folder.Description!);
        }

        return f.ToString();
    }

    internal static string Signatures(
        PdfSignatureInspectionReport report,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        f.Line(0, "Str_Rep_Sig_Count", report.Entries.Count);
        foreach (var entry in report.Entries)
        {
            var signature = entry.Signature;
            var verification = entry.Verification;
            // The field name is written with Raw rather than Line, so it is never used as a format
            // string and braces in it print literally.
            f.Raw(0, signature.FieldName);
            f.Line(1, "Str_Rep_Sig_Signed", YesNo(signature.IsSigned));
            // An unsigned field stops after its Signed line. Every verification detail below
            // applies only to signed fields.
            if (!signature.IsSigned) continue;
            f.Line(1, "Str_Rep_Sig_DocumentTimestamp", YesNo(signature.IsDocumentTimestamp));
            f.Line(1, "Str_Rep_Sig_Integrity", Valid(verification.IsCryptographicallyValid));
            // Status builds the key from the enum member name, so a member named Valid looks up
            // Str_Rep_Status_Valid. A new enum member needs a matching resource, or its key is
            // printed.
            f.Line(1, "Str_Rep_Sig_Overall", Status(verification.ValidationStatus.ToString()));
            f.Line(1, "Str_Rep_Sig_Trust", Status(verification.CertificateTrustStatus.ToString()));
            f.Line(1, "Str_Rep_Sig_Revocation", Status(verification.RevocationStatus.ToString()));
            // PAdES levels are fixed technical labels and are not localized. Any other profile
            // shows the localized none text.
            f.Line(1, "Str_Rep_Sig_Pades", entry.PadesProfile switch
            {
                PdfPadesProfile.BaselineB => "PAdES B-B",
                PdfPadesProfile.BaselineT => "PAdES B-T",
                PdfPadesProfile.BaselineLT => "PAdES B-LT",
                _ => f.Loc("Str_Rep_None")
            });
            f.Line(1, "Str_Rep_Sig_WholeDocument", YesNo(signature.CoversWholeDocument));
            Optional("Str_Rep_Sig_SignerName", signature.SignerName);
            if (signature.SigningTime is DateTimeOffset time)
                f.Line(1, "Str_Rep_Sig_SigningTime", f.Date(time));
            Optional("Str_Rep_Sig_Reason", signature.Reason);
            Optional("Str_Rep_Sig_Location", signature.Location);
            Optional("Str_Rep_Sig_Contact", signature.ContactInformation);
            // Only Online and Offline have their own texts. Any other revocation mode prints as no
            // check.
            if (verification.RequestedRevocationMode is { } mode)
                f.Line(1, "Str_Rep_Sig_RequestedRevocation", f.Loc(mode switch
                {
                    System.Security.Cryptography.X509Certificates.X509RevocationMode.Online => "Str_Rep_RevMode_Online",
                    System.Security.Cryptography.X509Certificates.X509RevocationMode.Offline => "Str_Rep_RevMode_Offline",
                    _ => "Str_Rep_RevMode_NoCheck"
                }));
            if (verification.RequestedVerificationTime is DateTime requestedTime)
                f.Line(1, "Str_Rep_Sig_RequestedTime", f.Date(requestedTime));
            if (verification.EvaluatedVerificationTime is DateTime evaluatedTime)
                f.Line(1, "Str_Rep_Sig_EvaluatedTime", f.Date(evaluatedTime));
            // The timestamp status and TSA revocation lines are skipped when no signature
            // timestamp is present.
            if (verification.SignatureTimestampStatus != PdfSignatureTimestampStatus.NotPresent)
            {
                f.Line(1, "Str_Rep_Sig_Timestamp", Status(verification.SignatureTimestampStatus.ToString()));
                f.Line(1, "Str_Rep_Sig_TsaRevocation", Status(verification.TimestampRevocationStatus.ToString()));
            }
            if (verification.TrustedTimestampTime is DateTimeOffset trustedTime)
                f.Line(1, "Str_Rep_Sig_TrustedTimestamp", f.Date(trustedTime));
            Optional("Str_Rep_Sig_TimestampEvidence", verification.TimestampError);
            Optional("Str_Rep_Sig_TsaSubject", verification.TimestampAuthoritySubject);
            Optional("Str_Rep_Sig_TsaSha256", verification.TimestampAuthorityCertificateSha256);
            if (verification.CertificateDownloadsDisabled is { } disabled)
                f.Line(1, "Str_Rep_Sig_NetworkRetrieval", f.Loc(disabled ? "Str_Rep_Disabled" : "Str_Rep_Allowed"));
            Optional("Str_Rep_Sig_SignerSubject", verification.SignerSubject);
            Optional("Str_Rep_Sig_SignerIssuer", verification.SignerIssuer);
            Optional("Str_Rep_Sig_CertificateSha256", verification.SignerCertificateSha256);
            Optional("Str_Rep_Sig_DigestAlgorithm", verification.DigestAlgorithmOid);
            Optional("Str_Rep_Sig_SignatureAlgorithm", verification.SignatureAlgorithmOid);
            foreach (var policy in verification.SignaturePolicyOids)
                f.Line(1, "Str_Rep_Sig_Policy", policy);
            if (verification.CertificateNotBefore is DateTimeOffset from)
                f.Line(1, "Str_Rep_Sig_ValidFrom", f.Date(from));
            if (verification.CertificateNotAfter is DateTimeOffset until)
                f.Line(1, "Str_Rep_Sig_ValidUntil", f.Date(until));
            // This line appears only when certificate time validity was evaluated. For
            // OutsideValidityPeriod it shows valid or invalid from the flag. Any other time status
            // is shown by name through Status.
            if (verification.IsCertificateTimeValid is bool timeValid)
                f.Line(1, "Str_Rep_Sig_CertificateTime",
                    verification.CertificateTimeStatus == PdfCertificateTimeStatus.OutsideValidityPeriod
                        ? Valid(timeValid) : Status(verification.CertificateTimeStatus.ToString()));
            foreach (var error in verification.CertificateChainErrors)
                f.Line(1, "Str_Rep_Sig_Chain", error);
            var chainIndex = 0;
            foreach (var element in verification.CertificateChain)
            {
                // Chain certificates are numbered from 1 by pre-incrementing. Issuer, fingerprint
                // and status messages are indented beneath each one.
                f.Line(1, "Str_Rep_Sig_ChainCertificate", ++chainIndex, element.Subject);
                f.Line(2, "Str_Rep_Sig_Issuer", element.Issuer);
                f.Line(2, "Str_Rep_Sig_Sha256", element.Sha256Fingerprint);
                foreach (var status in element.StatusMessages)
                    f.Line(2, "Str_Rep_Sig_Status", status);
            }
            // The later-changes line needs revision data. Without it, the line is omitted.
            if (entry.Revision != null)
                f.Line(1, "Str_Rep_Sig_LaterChanges", YesNo(entry.Revision.HasLaterChanges));
            Optional("Str_Rep_Sig_Error", verification.Error);
        }
        return f.ToString();

        // Yes and No reuse the button resources rather than report-specific keys.
        string YesNo(bool value) => f.Loc(value ? "Str_Btn_Yes" : "Str_Btn_No");
        string Valid(bool value) => f.Loc(value ? "Str_Panel_SigValid" : "Str_Panel_SigInvalid");
        string Status(string name) => f.Loc("Str_Rep_Status_" + name);

        void Optional(string key, string? value)
        {
            // Null, empty and whitespace-only values are skipped, so optional fields leave no
            // empty lines.
            if (!string.IsNullOrWhiteSpace(value)) f.Line(1, key, value!);
        }
    }

    internal static string StructuralComparison(
        PdfStructuralComparison comparison,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        // Reports whether anything changed, then the change count, then one line per change.
        f.Line(0, comparison.HasChanges ? "Str_Rep_Cmp_ChangesFound" : "Str_Rep_Cmp_NoChanges");
        f.Line(0, "Str_Rep_Cmp_Count", comparison.Changes.Count);
        foreach (var change in comparison.Changes)
        {
            // The page is shown 1-based. The change kind is appended to the resource key, so each
            // kind needs a Str_Rep_Change_ resource.
            f.Line(1, "Str_Rep_Cmp_Change", change.PageIndex + 1,
                f.Loc("Str_Rep_Change_" + change.Kind), change.OriginalCount, change.ChangedCount);
        }
        return f.ToString();
    }

    internal static string NavigationAudit(
        IReadOnlyList<PdfNavigationFinding> findings,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        f.Line(0, "Str_Rep_Nav_Count", findings.Count);
        foreach (var finding in findings)
        {
            var details = new List<string>();
            // Only the three known kinds are localized. Any other kind text is shown as it is.
            var kind = finding.Kind is "Link" or "Bookmark" or "Action"
                ? f.Loc("Str_Rep_Nav_Kind_" + finding.Kind)
                : finding.Kind;
            details.Add(kind);
            // The page is shown 1-based. Each optional detail is added only when present, so the
            // joined list never has empty slots.
            if (finding.SourcePageIndex is int page) details.Add(f.Format("Str_Rep_Nav_Page", page + 1));
            if (finding.SourceObjectNumber is int obj) details.Add(f.Format("Str_Rep_Nav_Object", obj));
            if (!string.IsNullOrEmpty(finding.Source))
                details.Add(f.Format("Str_Rep_Nav_Source", OneLine(finding.Source)));
            // The finding code selects the message resource. The details are joined into one
            // comma-separated value after it.
            f.Line(1, "Str_Rep_KeyValue", f.Loc("Str_Rep_Nav_" + finding.Code),
                string.Join(", ", details));
            // Any repair other than RemoveDestination is reported as choosing a new destination.
            f.Line(2, "Str_Rep_Nav_Repair", f.Loc(
                finding.SuggestedRepair == PdfNavigationRepairKind.RemoveDestination
                    ? "Str_Rep_Nav_Repair_Remove"
                    : "Str_Rep_Nav_Repair_ChooseDestination"));
        }
        return f.ToString();
    }

    internal static string Preflight(
        PdfPreflightReport report,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        var profile = report.ProfileName;
        var builtInProfileKey = BuiltInProfileKey(profile);
        // A profile whose name matches a built-in profile is shown by its localized title. Custom
        // profile names are printed as they are.
        if (builtInProfileKey != null) profile = f.Loc(builtInProfileKey);
        f.Line(0, "Str_Rep_Pre_Profile", profile);
        // Failure takes precedence: a failed run reports Failed even when incomplete. Incomplete
        // appears only for a run that passed but did not complete.
        f.Line(0, "Str_Rep_Pre_Result", f.Loc(!report.Passed ? "Str_Rep_Pre_Failed"
            : report.Complete ? "Str_Rep_Pre_Passed" : "Str_Rep_Pre_Incomplete"));
        if (report.Findings.Count == 0)
        {
            f.Line(0, "Str_Rep_Pre_NoFindings");
            return f.ToString();
        }
        foreach (var finding in report.Findings)
            Finding(f, finding.Severity, finding.PageIndex, finding.ObjectNumber,
                PreflightMessage(f, finding.Code, finding),
                finding.Code.StartsWith("Structural.", StringComparison.Ordinal) && finding.Arguments.Count == 1
                    ? f.Format("Str_Rep_Pre_Offset", finding.Arguments[0]) : null);
        return f.ToString();
    }

    /// <summary>
    /// Matches the profile name by ordinal string equality against the three built-in profiles. Any
    /// other name returns null.
    /// </summary>
    private static string? BuiltInProfileKey(string name)
        => name == PdfPreflightProfile.General.Name ? "Str_Rep_Pre_Profile_General"
        : name == PdfPreflightProfile.Attachments.Name ? "Str_Rep_Pre_Profile_Attachments"
        : name == PdfPreflightProfile.PrintProduction.Name ? "Str_Rep_Pre_Profile_PrintProduction" : null;

    /// <summary>
    /// Returns null when no resource applies. PreflightMessage then falls back to the raw code and
    /// message.
    /// </summary>
    internal static string? PreflightKey(string code)
    {
        // Enum.IsDefined rejects text that TryParse still accepts, such as a numeric string that
        // names no member. "Conformance.PdfUa1." codes do not match "Conformance.PdfUa." because
        // the character after PdfUa is "1", so they fall through to the shared key below.
        foreach (var prefix in new[] { "Accessibility.", "Conformance.PdfUa." })
        {
            if (code.StartsWith(prefix, StringComparison.Ordinal)
                && Enum.TryParse<PdfAccessibilityFindingCode>(code[prefix.Length..], out var findingCode)
                && Enum.IsDefined(findingCode))
                return "Str_Rep_A11y_" + findingCode;
        }
        // All PDF/UA-1 codes share one key. Their arguments are formatted on the general argument
        // path of PreflightMessage.
        if (code.StartsWith("Conformance.PdfUa1.", StringComparison.Ordinal))
            return "Str_Rep_Pre_Conformance_PdfUa1";
        if (code.StartsWith("Structural.", StringComparison.Ordinal))
            return Enum.TryParse<PdfDiagnosticCode>(code["Structural.".Length..], out var structuralCode)
                && Enum.IsDefined(structuralCode)
                    ? "Str_Rep_Pre_Structural_" + structuralCode : null;
        // Codes outside the known set get no key, even when their prefix is familiar.
        return KnownPreflightCodes.Contains(code) ? "Str_Rep_Pre_" + code.Replace('.', '_') : null;
    }

    private static string PreflightMessage(
        Text text,
        string code,
        PdfPreflightFinding finding)
    {
        // PDF/A and PDF/X subcodes strip their prefix and recurse, and the result is labeled with
        // the standard. For example, "Conformance.PdfX.OutputIntent.Missing" becomes "PDF/X"
        // paired with the OutputIntent.Missing text. "Conformance.PdfXEncrypted" has no dot after
        // PdfX, so it is not stripped.
        foreach (var (prefix, standard) in new[]
        {
            ("Conformance.PdfA.", "PDF/A-4"),
            ("Conformance.PdfX.", "PDF/X")
        })
        {
            if (code.StartsWith(prefix, StringComparison.Ordinal))
            {
                return text.Format("Str_Rep_KeyValue",
                    standard, PreflightMessage(text, code[prefix.Length..], finding));
            }
        }
        var key = PreflightKey(code);
        // An unknown code falls back to the code paired with its flattened message, so no finding
        // is dropped.
        if (key == null)
            return text.Format("Str_Rep_KeyValue", code, OneLine(finding.Message));
        if (key == "Str_Rep_A11y_InvalidStructureTree" || PreflightDetailCodes.Contains(code))
            return text.Format(key, OneLine(finding.Message));
        // Structural codes ignore their arguments here, because Preflight shows the offset in the
        // location prefix.
        if (code.StartsWith("Structural.", StringComparison.Ordinal)) return text.Loc(key);
        var arguments = finding.Arguments.Select((value, index)
            => (object)PreflightArgument(text, code, index, value)).ToArray();
        // With no arguments, the resource text is used as it is instead of going through
        // string.Format, which would throw on a placeholder with nothing to fill it.
        return arguments.Length == 0 ? text.Loc(key) : text.Format(key, arguments);
    }

    private static string PreflightArgument(Text text, string code, int index, string value)
    {
        // For ImageResolution.BelowMinimum, the argument "72.456" at index 1 prints as 72.46 in
        // the report culture. A value that fails to parse falls through and is shown as text.
        if (NumericArguments.TryGetValue(code, out var numeric)
            && numeric.Contains(index)
            && double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var number))
            return text.Number(number);
        // For layer state, index 1 and index 2 compare against "true" case-sensitively, so "True"
        // reads as hidden or unlocked. Indexes 3 and 4 accept "on" and "off", and anything else is
        // unspecified. Index 0 and any extra index print as text.
        if (code == "OptionalContent.LayerState")
            return index switch
            {
                1 => text.Loc(value == "true" ? "Str_Rep_Visible" : "Str_Rep_Hidden"),
                2 => text.Loc(value == "true" ? "Str_Rep_Locked" : "Str_Rep_Unlocked"),
                3 or 4 => text.Loc(value switch
                {
                    "on" => "Str_Rep_Visible",
                    "off" => "Str_Rep_Hidden",
                    _ => "Str_Rep_Unspecified"
                }),
                _ => OneLine(value)
            };
        return OneLine(value);
    }

    /// <summary>
    /// Returns the number of arguments each code's message expects. Arms are checked in order: the
    /// explicit codes first, then Attachment codes other than Attachment.Invalid, then PDF/UA-1
    /// codes. Attachment.Invalid still gets 1 from the detail-code arm. Every other code takes
    /// none.
    /// </summary>
    internal static int PreflightArgumentCount(string code)
        => code switch
        {
            "ImageResolution.BelowMinimum" or "Measurement.Calibration" => 3,
            "ColorUsage.InkCoverageAboveMaximum" => 2,
            "OptionalContent.LayerState" => 5,
            "Conformance.UnsupportedPdfUa" or "FontEmbedding.NotEmbedded"
                or "Conformance.UnsupportedPdfA" or "Conformance.PdfXValidationUnavailable" => 1,
            _ when code.StartsWith("Attachment.", StringComparison.Ordinal)
                && code != "Attachment.Invalid" => 1,
            _ when code.StartsWith("Conformance.PdfUa1.", StringComparison.Ordinal) => 2,
            _ when PreflightDetailCodes.Contains(code)
                || code.EndsWith(".InvalidStructureTree", StringComparison.Ordinal) => 1,
            _ => 0
        };

    internal static string Accessibility(
        PdfAccessibilityReport report,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        // Passing means passing the implemented checks. The pass and fail texts reuse the
        // preflight resources.
        f.Line(0, "Str_Rep_A11y_Result",
            f.Loc(report.PassesImplementedChecks ? "Str_Rep_Pre_Passed" : "Str_Rep_Pre_Failed"));
        if (report.Findings.Count == 0)
        {
            f.Line(0, "Str_Rep_Pre_NoFindings");
            return f.ToString();
        }
        foreach (var finding in report.Findings)
        {
            // InvalidStructureTree carries its message as an argument. Every other code uses its
            // enum name as the resource suffix.
            var message = finding.Code == PdfAccessibilityFindingCode.InvalidStructureTree
                ? f.Format("Str_Rep_A11y_InvalidStructureTree", OneLine(finding.Message))
                : f.Loc("Str_Rep_A11y_" + finding.Code);
            // A field name, when present, is flattened and appended in parentheses.
            if (!string.IsNullOrWhiteSpace(finding.FieldName))
                message += " (" + OneLine(finding.FieldName!) + ")";
            Finding(f, finding.Severity, finding.PageIndex, finding.ObjectNumber, message);
        }
        return f.ToString();
    }

    private static void Finding(
        Text text,
        PdfDiagnosticSeverity severity,
        int? pageIndex,
        int? objectNumber,
        string message,
        string? offset = null)
    {
        // Builds a line such as "[Error] Page 3 | Object 12: message", with the severity and
        // labels localized. The severity name becomes part of the resource key.
        var prefix = new StringBuilder().Append('[').Append(text.Loc("Str_Rep_Severity_" + severity)).Append("] ");
        var location = new List<string>();
        if (pageIndex.HasValue) location.Add(text.Format("Str_Rep_Pre_Page", pageIndex.Value + 1));
        if (objectNumber.HasValue) location.Add(text.Format("Str_Rep_Pre_Object", objectNumber.Value));
        if (offset != null) location.Add(offset);
        // With no page, object or offset, the prefix is only the bracketed severity, without a
        // colon.
        if (location.Count > 0) prefix.Append(string.Join(" | ", location)).Append(": ");
        // Raw keeps braces in the message literal, because the message is already formatted.
        text.Raw(0, prefix.Append(message).ToString());
    }

    internal static string DataMerge(
        PdfDataMergeBatchReport report,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        // The summary gives total, succeeded, skipped and failed counts. The record lines follow,
        // 1-based.
        f.Line(0, "Str_Rep_Merge_Summary", report.TotalRecords, report.SucceededRecords,
            report.SkippedRecords, report.FailedRecords);
        foreach (var item in report.Results)
        {
            // Succeeded is checked first, then Skipped. A record that is neither counts as Failed.
            var outcome = f.Loc(item.Succeeded ? "Str_Rep_Outcome_Succeeded"
                : item.Skipped ? "Str_Rep_Outcome_Skipped" : "Str_Rep_Outcome_Failed");
            if (!string.IsNullOrWhiteSpace(item.OutputFileName))
                f.Line(1, "Str_Rep_RecordOutput", item.RecordIndex + 1, outcome,
                    OneLine(item.OutputFileName!));
            else
                f.Line(1, "Str_Rep_Record", item.RecordIndex + 1, outcome);
            // A non-blank error goes on its own line one level deeper.
            if (!string.IsNullOrWhiteSpace(item.Error))
                f.Line(2, "Str_Rep_Error", OneLine(item.Error!));
        }
        return f.ToString();
    }

    internal static string MacroRun(
        PdfMacroRunReport report,
        Func<PdfMacroOperation, string> operationName,
        Func<string, string>? loc = null,
        IFormatProvider? culture = null)
    {
        var f = new Text(loc, culture);
        // The summary gives succeeded, failed, canceled and unprocessed counts. Then each input
        // file appears at indent 0, with its outputs at indent 1.
        f.Line(0, "Str_Rep_Macro_Summary", report.SucceededCount, report.FailedCount,
            report.CanceledCount, report.UnprocessedCount);
        foreach (var file in report.Results)
        {
            // The outcome is checked in order: success, naming the output file if there is one;
            // then cancellation; then failure with the failing operation and the error when known.
            var result = file.Succeeded
                ? file.OutputFileName == null ? f.Loc("Str_Rep_Outcome_Succeeded")
                    : f.Format("Str_Rep_Macro_SucceededOutput", OneLine(file.OutputFileName))
                : file.WasCanceled ? f.Loc("Str_Rep_Outcome_Canceled")
                    : Failed(file.FailedOperation, file.Error);
            f.Line(0, "Str_Rep_Macro_Input", file.InputIndex + 1, result);
            // A file with no per-output list ends after its own line.
            if (file.Outputs == null) continue;
            foreach (var output in file.Outputs)
            {
                var outputName = output.OutputFileName == null
                    ? f.Loc("Str_Rep_Unnamed") : OneLine(output.OutputFileName);
                var outputResult = output.Succeeded ? f.Loc("Str_Rep_Outcome_Succeeded")
                    : Failed(output.FailedOperation, output.Error);
                var line = f.Format("Str_Rep_KeyValue", outputName, outputResult);
                // An output tied to a data record is wrapped in a 1-based record line. Otherwise
                // the key-value line is written as it is.
                if (output.RecordIndex is int recordIndex)
                    f.Line(1, "Str_Rep_Record", recordIndex + 1, line);
                else
                    f.Raw(1, line);
            }
        }
        return f.ToString();

        // Without an operation, only the generic failed text is used. A non-blank error is
        // appended through the key-value format.
        string Failed(PdfMacroOperation? operation, string? error)
        {
            var name = operation == null ? f.Loc("Str_Rep_Outcome_Failed")
                : f.Format("Str_Rep_Macro_FailedAt", operationName(operation.Value));
            return string.IsNullOrWhiteSpace(error)
                ? name
                : f.Format("Str_Rep_KeyValue", name, OneLine(error!));
        }
    }

    /// <summary>
    /// Converts 0-based indexes to 1-based and joins them with the invariant culture, so [0, 4]
    /// becomes "1, 5". An empty sequence gives an empty string.
    /// </summary>
    private static string Pages(IEnumerable<int> pageIndexes)
        => string.Join(", ", pageIndexes.Select(index => (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Replaces each CR and each LF with a space, so free text cannot break the one-item-per-line
    /// layout. A CRLF pair becomes two spaces.
    /// </summary>
    private static string OneLine(string value)
        => value.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);

    /// <summary>
    /// Accumulates report lines for one report call. Every public report method creates its own
    /// instance.
    /// </summary>
    private sealed class Text
    {
        private readonly Func<string, string> _loc;
        private readonly IFormatProvider _culture;
        private readonly StringBuilder _output = new();

        internal Text(Func<string, string>? loc, IFormatProvider? culture)
        {
            // A null lookup uses the application resources. A null culture uses the current
            // culture at the time of construction.
            _loc = loc ?? Default;
            _culture = culture ?? System.Globalization.CultureInfo.CurrentCulture;
        }

        internal string Loc(string key) => _loc(key);
        /// <summary>
        /// The localized text is the composite format string. A placeholder index beyond the
        /// supplied values throws a FormatException.
        /// </summary>
        internal string Format(string key, params object[] values)
            => string.Format(_culture, _loc(key), values);
        internal void Line(int indent, string key, params object[] values)
            => Raw(indent, Format(key, values));
        /// <summary>
        /// Two spaces per indent level, so indent 2 prefixes four spaces.
        /// </summary>
        internal void Raw(int indent, string line)
            => _output.Append(' ', indent * 2).AppendLine(line);
        internal string Integer(int value) => value.ToString(_culture);
        internal string Number(double value)
        {
            // Rounds to two decimals with halves away from zero. It then replaces negative zero,
            // so -0.004 prints as "0". Also, 3.14159 gives "3.14" and 12.0 gives "12".
            var rounded = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            if (rounded == 0) rounded = 0;
            return rounded.ToString("0.##", _culture);
        }
        /// <summary>
        /// "G" is the culture's general date with long time.
        /// </summary>
        internal string Date(DateTimeOffset value) => value.ToString("G", _culture);
        internal string Date(DateTime value) => value.ToString("G", _culture);
        /// <summary>
        /// TrimEnd drops the newline after the last line and any trailing whitespace.
        /// </summary>
        public override string ToString() => _output.ToString().TrimEnd();
    }
}
