/*
 * Builds and runs a WPF dialog that writes an encrypted copy of a PDF, protected either by
 * passwords or by a list of recipient certificates. BuildUi creates every control in code, and
 * SyncMode switches which controls are enabled to match the selected radio button and the
 * recipient list selection. Recipient certificates come from the Windows store combo or from a
 * certificate file; both paths go through AddRecipient, which keeps a certificate list
 * index-aligned with the list box. DoProtect validates the input, confirms any overwrite and loss
 * of signatures, then passes the options to PdfEngineIntegration and reports the result with
 * KillerDialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPDF.Services.Signing;
using KillerPdf.Engine.Security;

namespace KillerPDF
{
    /// <summary>
    /// Opening dialog for "Protect PDF": offers a password or certificate recipients. Feedback is
    /// shown with KillerDialog instead of a native message box.
    /// </summary>
    internal sealed class ProtectDocumentDialog : Window
    {
        /// <summary>
        /// Path of the file actually read for encryption; DoProtect refuses an output that resolves
        /// to this path or to _displayPath.
        /// </summary>
        private readonly string _sourcePdf;
        /// <summary>
        /// Path shown to the user; it supplies the file name in the description and the folder and
        /// stem of the default output path.
        /// </summary>
        private readonly string _displayPath;
        private RadioButton _passwordRadio = null!;
        private RadioButton _recipientRadio = null!;
        private PasswordBox _passwordBox = null!;
        private PasswordBox _confirmBox = null!;
        private PasswordBox _ownerBox = null!;
        private ComboBox _storeCombo = null!;
        private Button _addStore = null!;
        private Button _addFile = null!;
        private Button _remove = null!;
        private ListBox _recipientList = null!;
        private CheckBox _allowPrint = null!;
        private CheckBox _allowCopy = null!;
        private CheckBox _allowEdit = null!;
        private TextBox _outputBox = null!;
        /// <summary>
        /// Parallel to _storeCombo.Items: entry i of this list is the certificate behind combo item
        /// i, so AddStoreCertificate can map SelectedIndex straight to a certificate.
        /// </summary>
        private readonly List<X509Certificate2> _storeCerts = [];
        /// <summary>
        /// Parallel to _recipientList.Items in the same way; AddRecipient and RemoveRecipient
        /// always change both together so an index means the same certificate in each.
        /// </summary>
        private readonly List<X509Certificate2> _recipients = [];

        public ProtectDocumentDialog(Window owner, string sourcePdf, string displayPath)
        {
            _sourcePdf = sourcePdf;
            _displayPath = displayPath;
            Title = "KillerPDF - " + L("Str_Protect_Name");
            Width = SignDialogLayout.OpeningWidth;
            // Height follows the content up to this cap; beyond it, the ScrollViewer built in
            // BuildUi scrolls the two columns.
            MaxHeight = 860;
            SizeToContent = SizeToContent.Height;
            UseLayoutRounding = true;
            DialogFrame.Configure(this, owner);
            // BuildUi runs last, after DialogFrame.Configure, so the owner set up by that call is
            // in place when FindOwnerStyle looks up theme styles.
            BuildUi();
        }

        /// <summary>
        /// Reads a brush from the application resources by key; a resource that is not a Brush
        /// makes the cast throw.
        /// </summary>
        private static Brush R(string key) => (Brush)Application.Current.Resources[key];
        /// <summary>
        /// Returns the localized string for a key, or the key itself when no string resource
        /// exists, so a missing translation shows the key instead of failing.
        /// </summary>
        private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;

        private void BuildUi()
        {
            // The root DockPanel stacks the description at the top and the footer at the bottom,
            // and lets the last child added, the scrolling picker, fill the space left between
            // them.
            DockPanel root = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };

            TextBlock desc = new TextBlock
            {
                Text = string.Format(L("Str_Protect_Desc"), Path.GetFileName(_displayPath)),
                Foreground = R("MutedTextBrush"), FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel.SetDock(desc, Dock.Top);
            root.Children.Add(desc);

            StackPanel method = new StackPanel();
            StackPanel access = new StackPanel();
            method.Children.Add(Label(L("Str_Protect_Method")));
            _passwordRadio = Radio(L("Str_Protect_WithPassword"), true);
            _recipientRadio = Radio(L("Str_Protect_ForRecipients"), false);
            // The Checked handlers are attached only after Radio has already set IsChecked, so the
            // initial check of the password option does not call SyncMode before the password
            // boxes and list exist.
            _passwordRadio.Checked += (_, _) => SyncMode();
            _recipientRadio.Checked += (_, _) => SyncMode();
            method.Children.Add(_passwordRadio);
            method.Children.Add(Hint(L("Str_Protect_Password"), new Thickness(20, 4, 0, 2)));
            _passwordBox = Password();
            method.Children.Add(_passwordBox);
            method.Children.Add(Hint(L("Str_Protect_Confirm"), new Thickness(20, 2, 0, 2)));
            _confirmBox = Password();
            method.Children.Add(_confirmBox);
            method.Children.Add(Hint(L("Str_Protect_OwnerPassword"), new Thickness(20, 2, 0, 2)));
            _ownerBox = Password();
            method.Children.Add(_ownerBox);
            TextBlock ownerHint = Hint(L("Str_Protect_OwnerHint"), new Thickness(20, 0, 0, 10));
            ownerHint.TextWrapping = TextWrapping.Wrap;
            method.Children.Add(ownerHint);

            // "Add certificate file…" / "Remove" ride on the recipient option's row.
            _addFile = DialogParts.IconAction("Str_Protect_AddFile", 0xE8E5, (_, _) => AddCertificateFile());
            _remove = DialogParts.IconAction("Str_Protect_Remove", 0xE711, (_, _) => RemoveRecipient());
            DockPanel recipientsRow = new DockPanel();
            StackPanel listActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            listActions.Children.Add(_addFile);
            listActions.Children.Add(_remove);
            DockPanel.SetDock(listActions, Dock.Right);
            recipientsRow.Children.Add(listActions);
            _recipientRadio.VerticalAlignment = VerticalAlignment.Center;
            recipientsRow.Children.Add(_recipientRadio);
            method.Children.Add(recipientsRow);
            TextBlock recipientHint = Hint(L("Str_Protect_RecipientHint"), new Thickness(20, 2, 0, 4));
            recipientHint.TextWrapping = TextWrapping.Wrap;
            method.Children.Add(recipientHint);

            // Certificates already in the Windows store can be added without digging up export
            // files.
            DockPanel storeRow = new DockPanel { Margin = new Thickness(20, 2, 0, 4) };
            _storeCombo = new ComboBox { Height = 26 };
            ApplyComboStyle(_storeCombo);
            try
            {
                // Each store certificate is added to _storeCerts and its display name to the combo
                // in the same iteration, which is what keeps the two index-aligned.
                foreach (X509Certificate2 storeCert in WindowsCertificateStore.ListEncryptionCertificates())
                {
                    _storeCerts.Add(storeCert);
                    _storeCombo.Items.Add(new StoreCertificateProvider(storeCert).DisplayName);
                }
            }
            catch
            {
                // No certificate store access — the file picker still works.
            }

            // The first certificate is preselected so the add button works without a separate
            // pick; with an empty store the index stays -1 and SyncMode keeps the combo and button
            // disabled.
            if (_storeCombo.Items.Count > 0) _storeCombo.SelectedIndex = 0;
            _addStore = DialogParts.IconAction("Str_Protect_AddMine", 0xE710, (_, _) => AddStoreCertificate());
            _addStore.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(_addStore, Dock.Right);
            storeRow.Children.Add(_addStore);
            storeRow.Children.Add(_storeCombo);
            method.Children.Add(storeRow);

            _recipientList = new ListBox { Height = 86 };
            // Selection changes feed SyncMode so the Remove button is enabled only while an item
            // is selected.
            _recipientList.SelectionChanged += (_, _) => SyncMode();
            Grid recipientWell = DialogParts.Well(_recipientList, null);
            recipientWell.Margin = new Thickness(20, 2, 0, 0);
            method.Children.Add(recipientWell);

            access.Children.Add(Label(L("Str_Protect_Allow")));
            // Check creates every permission box already checked, so a new document starts with
            // printing, copying and editing all allowed.
            _allowPrint = Check(L("Str_Protect_AllowPrint"));
            _allowCopy = Check(L("Str_Protect_AllowCopy"));
            _allowEdit = Check(L("Str_Protect_AllowEdit"));
            access.Children.Add(_allowPrint);
            access.Children.Add(_allowCopy);
            access.Children.Add(_allowEdit);

            TextBlock outputLabel = Label(L("Str_Protect_SaveAs"));
            outputLabel.Margin = new Thickness(0, 16, 0, 2);
            access.Children.Add(outputLabel);
            // Browse rides at the right of the output path box.
            DockPanel outputRow = new DockPanel();
            _outputBox = Field(DefaultOutputPath());
            _outputBox.Margin = new Thickness(0);
            Button browse = DialogParts.IconAction("Str_Sign_Browse", 0xE838, (_, _) => BrowseOutput());
            browse.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(browse, Dock.Right);
            outputRow.Children.Add(browse);
            outputRow.Children.Add(_outputBox);
            access.Children.Add(outputRow);

            Button cancel = MakeButton(L("Str_Sign_Cancel"), false);
            // Cancel, the Esc key through IsCancel, and the frame's close callback all end the
            // dialog with DialogResult false.
            cancel.Click += (_, _) => { DialogResult = false; Close(); };
            cancel.IsCancel = true;
            Button protect = MakeButton(L("Str_Protect_Protect"), true);
            // IsDefault makes Enter run DoProtect as well as a click.
            protect.Click += (_, _) => DoProtect();
            protect.IsDefault = true;
            DockPanel actions = DialogParts.Footer([cancel, protect]);
            DockPanel.SetDock(actions, Dock.Bottom);
            // The footer is added before the picker on purpose: a DockPanel fills with its last
            // child, so the picker must come last to take the remaining height.
            root.Children.Add(actions);

            // Runs once all controls exist, so the recipient controls start disabled because the
            // password option is checked.
            SyncMode();
            Loaded += (_, _) => _passwordBox.Focus();
            // The method sits in the left column; permissions and output in the right one.
            ScrollViewer picker = new ScrollViewer
            {
                Content = SignDialogLayout.Columns(method, access),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            root.Children.Add(picker);

            // The frame's close callback ends the dialog the same way as the Cancel button.
            Content = DialogFrame.Frame(this, Owner, "KillerPDF - " + L("Str_Protect_Name"),
                () => { DialogResult = false; Close(); }, root);
        }

        /// <summary>The default output sits next to the input, under a distinct name.</summary>
        private string DefaultOutputPath()
        {
            // Example: "C:\Docs\report.pdf" gives directory "C:\Docs" and stem "report", so the
            // result is "C:\Docs\report-protected.pdf". A bare file name gives an empty directory
            // and a relative result, which DoProtect later resolves with Path.GetFullPath against
            // the current directory.
            string dir = Path.GetDirectoryName(_displayPath) ?? "";
            string stem = Path.GetFileNameWithoutExtension(_displayPath);

            return Path.Combine(dir, stem + "-protected.pdf");
        }

        private void SyncMode()
        {
            // IsChecked is a nullable bool, so only an explicit true counts as password mode.
            bool byPassword = _passwordRadio.IsChecked == true;
            _passwordBox.IsEnabled = _confirmBox.IsEnabled = _ownerBox.IsEnabled = byPassword;
            // The store controls need both recipient mode and at least one store certificate; with
            // none listed they stay disabled even in recipient mode.
            _storeCombo.IsEnabled = _addStore.IsEnabled = !byPassword && _storeCerts.Count > 0;
            _recipientList.IsEnabled = _addFile.IsEnabled = !byPassword;
            // Remove needs recipient mode and a selected row; RemoveRecipient also checks the
            // index itself.
            _remove.IsEnabled = !byPassword && _recipientList.SelectedIndex >= 0;
        }

        private void AddStoreCertificate()
        {
            int selected = _storeCombo.SelectedIndex;
            // The bounds check covers an empty combo, where SelectedIndex is -1.
            if (selected >= 0 && selected < _storeCerts.Count)
                AddRecipient(_storeCerts[selected]);
        }

        private void AddCertificateFile()
        {
            FileDialog dialog = new FileDialog(FileDialogMode.Open)
            {
                Filter = L("Str_Filter_Cert") + "|*.cer;*.crt;*.pem;*.der|" + L("Str_Filter_AllFiles") + "|*.*",
                Title = L("Str_Protect_ChooseCert")
            };
            // Only an explicit true result continues; a cancelled or closed picker leaves the
            // recipients unchanged.
            if (dialog.ShowDialog(this) != true) return;

            X509Certificate2 certificate;
            // Only read, parse and argument failures are turned into a warning; other exceptions
            // are not caught here.
            try { certificate = LoadPublicCertificate(dialog.FileName); }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                Warn(L("Str_Protect_BadCertificate"));
                return;
            }

            AddRecipient(certificate);
        }

        private static X509Certificate2 LoadPublicCertificate(string path)
        {
            // The whole file is read and decoded as ASCII only to look for the PEM header;
            // non-ASCII bytes of a binary file do not affect that test.
            byte[] bytes = File.ReadAllBytes(path);
            string text = Encoding.ASCII.GetString(bytes);
            // Text with a PEM certificate header is parsed as PEM; anything else is handed to
            // X509CertificateLoader as encoded certificate bytes, for example a DER .cer file.
            // Parse errors surface as CryptographicException for the caller to report.
            return text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal)
                ? X509Certificate2.CreateFromPem(text.AsSpan())
                : X509CertificateLoader.LoadCertificate(bytes);
        }

        private void AddRecipient(X509Certificate2 certificate)
        {
            // Certificates the engine cannot encrypt for are rejected with the same message as an
            // unreadable file.
            if (!PdfEngineIntegration.CanEncryptForRecipient(certificate))
            {
                Warn(L("Str_Protect_BadCertificate"));
                return;
            }

            // Duplicates are detected by thumbprint, so adding the same certificate from the store
            // and from a file keeps a single entry and shows no message.
            if (_recipients.Any(existing => existing.Thumbprint == certificate.Thumbprint))
                return; // Already chosen.

            _recipients.Add(certificate);
            _recipientList.Items.Add(new StoreCertificateProvider(certificate).DisplayName);
            // Selecting the new last row raises SelectionChanged, and through it SyncMode enables
            // Remove.
            _recipientList.SelectedIndex = _recipientList.Items.Count - 1;
        }

        private void RemoveRecipient()
        {
            int index = _recipientList.SelectedIndex;
            // Guards against no selection (-1) and against an index past the end of _recipients.
            if (index < 0 || index >= _recipients.Count) return;

            _recipients.RemoveAt(index);
            _recipientList.Items.RemoveAt(index);
            // Keeps the selection at the same position, or moves it to the new last row. Example:
            // with three rows and index 2 removed, two rows remain and Math.Min(2, 1) selects row
            // 1; removing the only row gives Math.Min(0, -1) = -1, which clears the selection.
            _recipientList.SelectedIndex = Math.Min(index, _recipientList.Items.Count - 1);
            // Called directly so Remove is disabled after the last row goes, whatever
            // SelectionChanged events the list raised.
            SyncMode();
        }

        private void BrowseOutput()
        {
            FileDialog dialog = new FileDialog(FileDialogMode.Save)
            {
                Filter = L("Str_Filter_Pdf") + "|*.pdf",
                Title = L("Str_Protect_SaveAs"),
                FileName = Path.GetFileName(_outputBox.Text)
            };
            if (dialog.ShowDialog(this) == true) _outputBox.Text = dialog.FileName;
        }

        private void DoProtect()
        {
            bool byPassword = _passwordRadio.IsChecked == true;
            if (byPassword)
            {
                // At least one of the user and owner passwords is required; an empty user password
                // with an owner password set is accepted.
                if (_passwordBox.Password.Length == 0 && _ownerBox.Password.Length == 0)
                {
                    Warn(L("Str_Protect_NeedPassword"));
                    return;
                }

                // Only the user password has a confirmation box; the owner password is not
                // compared with anything.
                if (_passwordBox.Password != _confirmBox.Password)
                {
                    Warn(L("Str_Protect_Mismatch"));
                    return;
                }
            }
            else if (_recipients.Count == 0)
            {
                Warn(L("Str_Protect_NeedRecipient"));
                return;
            }

            string output = _outputBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(output))
            {
                Warn(L("Str_Protect_NeedOutput"));
                return;
            }

            string outputFull;
            // Normalizes the typed path, resolving a relative one against the current directory;
            // malformed or overlong paths count as missing output.
            try { outputFull = Path.GetFullPath(output); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                Warn(L("Str_Protect_NeedOutput"));
                return;
            }

            // Compared against both the displayed and the actual source path, since either could
            // be the file being read.
            if (SamePath(outputFull, _displayPath) || SamePath(outputFull, _sourcePdf))
            {
                // Never write the protected copy over the file it is read from.
                Warn(L("Str_Protect_SameFile"));
                return;
            }

            // Stops when the user declines; approvedRevision is handed to StillAsApproved below,
            // just before writing.
            if (!OutputOverwrite.Confirm(this, outputFull, out FileRevision? approvedRevision)) return;

            bool signed;
            try
            {
                // The source may carry signatures the result can no longer vouch for — tell the
                // user before writing it.
                signed = PdfEngineIntegration.HasSignedSignatures(_sourcePdf);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                signed = false;
            }

            if (signed)
            {
                // Answering No, or closing the dialog, cancels before anything is written.
                MessageBoxResult proceed = KillerDialog.Show(this, L("Str_Protect_SignedWarning"), L("Str_Protect_Name"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (proceed != MessageBoxResult.Yes) return;
            }

            bool print = _allowPrint.IsChecked == true;
            bool copy = _allowCopy.IsChecked == true;
            bool edit = _allowEdit.IsChecked == true;
            // The approval from Confirm is checked again after the signature prompt, right before
            // the write, and the write is skipped when it fails.
            if (!OutputOverwrite.StillAsApproved(this, outputFull, approvedRevision)) return;

            int invalidations;
            // The wait cursor is process-wide, so the finally block clears it on every path out of
            // the try.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Both engine calls return a collection whose Count is kept; any count above zero
                // adds the reference-repair note to the success message.
                invalidations = byPassword
                    ? PdfEngineIntegration.ProtectWithPasswords(_sourcePdf, outputFull, new PdfPasswordEncryptionOptions
                    {
                        UserPassword = _passwordBox.Password,
                        OwnerPassword = _ownerBox.Password.Length > 0
                            ? _ownerBox.Password
                            // No owner password was chosen: use an unretrievable random one.
                            : Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)),
                        AllowLowQualityPrinting = print,
                        AllowHighQualityPrinting = print,
                        AllowContentCopying = copy,
                        AllowDocumentModification = edit,
                        AllowAnnotationModification = edit,
                        AllowFormFilling = edit,
                        AllowDocumentAssembly = edit
                    }, signed).Count
                    : PdfEngineIntegration.ProtectForRecipients(_sourcePdf, outputFull, new PdfCertificateEncryptionOptions
                    {
                        Recipients = [.. _recipients],
                        AllowLowQualityPrinting = print,
                        AllowHighQualityPrinting = print,
                        AllowContentCopying = copy,
                        AllowDocumentModification = edit,
                        AllowAnnotationModification = edit,
                        AllowFormFilling = edit,
                        AllowDocumentAssembly = edit
                    }, signed).Count;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Mouse.OverrideCursor = null;
                // The exception type and message are appended to the localized failure text; the
                // dialog stays open so the user can change the input and try again.
                Warn(L("Str_Protect_Failed") + "\n\n" + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            string result = L("Str_Protect_SavedTo") + "\n" + outputFull;
            // Only when invalidations is above zero is the extra reference-repair note shown.
            if (invalidations > 0) result += "\n\n" + L("Str_Save_ReferenceRepairs");
            KillerDialog.Show(this, result, L("Str_Protect_Name"), MessageBoxButton.OK, MessageBoxImage.Information);
            // DialogResult true tells the caller that a protected file was written.
            DialogResult = true;
            Close();
        }

        private static bool SamePath(string fullPath, string other)
        {
            // Only the second path is normalized here; callers pass an already full first path.
            // Comparison ignores case, and a second path that cannot be normalized counts as
            // different.
            try { return string.Equals(fullPath, Path.GetFullPath(other), StringComparison.OrdinalIgnoreCase); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        }

        private void Warn(string msg) =>
            KillerDialog.Show(this, msg, L("Str_Protect_Name"), MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>
        /// Looks the style up through the Owner window's resources; a null Owner or a missing or
        /// non-Style resource gives null, and callers then fall back to plain brushes.
        /// </summary>
        private Style? FindOwnerStyle(string key) => Owner?.TryFindResource(key) as Style;

        private static TextBlock Label(string text) => new()
        {
            Text = text,
            Foreground = R("TextBrush"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 2)
        };

        private static TextBlock Hint(string text, Thickness margin) => new()
        {
            Text = text,
            Foreground = R("MutedTextBrush"),
            FontSize = 11,
            Margin = margin
        };

        private RadioButton Radio(string text, bool isChecked)
        {
            RadioButton button = new RadioButton
            {
                Content = text,
                IsChecked = isChecked,
                GroupName = "ProtectMode",
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 2)
            };

            // The owner's theme style replaces the defaults; only without it is the foreground
            // brush set directly.
            if (FindOwnerStyle("ThemeRadio") is { } style) button.Style = style;
            else button.Foreground = R("TextBrush");

            return button;
        }

        private CheckBox Check(string text)
        {
            CheckBox box = new CheckBox
            {
                Content = text,
                IsChecked = true,
                Foreground = R("TextBrush"),
                Margin = new Thickness(20, 2, 0, 2)
            };

            // The theme style is applied over the initializer values when the owner provides one.
            if (FindOwnerStyle("ThemeCheckBox") is { } style) box.Style = style;
            return box;
        }

        private void ApplyComboStyle(ComboBox combo)
        {
            if (FindOwnerStyle("DarkComboBox") is { } style) combo.Style = style;
            else
            {
                combo.Foreground = R("TextBrush");
                combo.BorderBrush = R("CardBorderBrush");
            }

            // The background is set after the style on both branches, so the canvas brush holds
            // whether or not the theme style was found.
            combo.Background = R("BgCanvas");
        }

        private static PasswordBox Password() => new()
        {
            Margin = new Thickness(20, 0, 0, 4),
            Background = R("BgCanvas"),
            Foreground = R("TextBrush"),
            BorderBrush = R("CardBorderBrush"),
            BorderThickness = new Thickness(1),
            CaretBrush = R("TextBrush"),
            Template = MakePasswordTemplate()
        };

        private static TextBox Field(string text)
        {
            TextBox box = new TextBox
            {
                Text = text,
                Margin = new Thickness(0, 0, 0, 4),
                Background = R("BgCanvas"),
                Foreground = R("TextBrush"),
                BorderBrush = R("CardBorderBrush"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                CaretBrush = R("TextBrush"),
                Template = MakeTextBoxTemplate()
            };

            // Resource references, unlike the brushes read once through R, follow later changes to
            // the selection resources.
            box.SetResourceReference(TextBoxBase.SelectionBrushProperty, "TextSelectionBrush");
            box.SetResourceReference(TextBoxBase.SelectionTextBrushProperty, "TextSelectionTextBrush");
            box.SetResourceReference(TextBoxBase.SelectionOpacityProperty, "TextSelectionOpacity");
            return box;
        }

        private static System.Windows.Controls.ControlTemplate MakeTextBoxTemplate()
        {
            // The template is a Border whose background, border brush and thickness are bound to
            // the TextBox's own properties, so the values set in Field show through.
            System.Windows.FrameworkElementFactory boxFactory = new System.Windows.FrameworkElementFactory(typeof(Border));
            boxFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            boxFactory.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            boxFactory.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            boxFactory.SetValue(Border.CornerRadiusProperty, new System.Windows.CornerRadius(3));
            // WPF text controls place their editable text in the template element named
            // PART_ContentHost, so this name is required for the box to accept input.
            System.Windows.FrameworkElementFactory hostFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer))
            {
                Name = "PART_ContentHost"
            };
            boxFactory.AppendChild(hostFactory);
            System.Windows.Controls.ControlTemplate template = new System.Windows.Controls.ControlTemplate(typeof(TextBox))
            {
                VisualTree = boxFactory
            };
            // Disabled boxes fade to 40% opacity instead of using a separate disabled look.
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            template.Triggers.Add(disabled);
            return template;
        }

        /// <summary>The password template matches <see cref="MakeTextBoxTemplate"/>.</summary>
        private static System.Windows.Controls.ControlTemplate MakePasswordTemplate()
        {
            System.Windows.FrameworkElementFactory boxFactory = new System.Windows.FrameworkElementFactory(typeof(Border));
            boxFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            boxFactory.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            boxFactory.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            boxFactory.SetValue(Border.CornerRadiusProperty, new System.Windows.CornerRadius(3));
            // Unlike the text box version, padding is applied on the Border itself, giving
            // password boxes the same 6,4 inner spacing that Field sets through the TextBox's
            // Padding.
            boxFactory.SetValue(Border.PaddingProperty, new Thickness(6, 4, 6, 4));
            System.Windows.FrameworkElementFactory hostFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer))
            {
                Name = "PART_ContentHost"
            };
            boxFactory.AppendChild(hostFactory);
            System.Windows.Controls.ControlTemplate template = new System.Windows.Controls.ControlTemplate(typeof(PasswordBox))
            {
                VisualTree = boxFactory
            };
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            template.Triggers.Add(disabled);
            return template;
        }

        /// <summary>
        /// Footer buttons come from UiKit.Make; accent marks the main action, here Protect.
        /// </summary>
        private static Button MakeButton(string label, bool accent) => UiKit.Make(label, accent);
    }
}
