/*
 * Builds a gift certificate as a WPF element tree in code, then either prints it or renders it to
 * a bitmap preview. Each public print method loads the salon settings, turns them into a fresh
 * design with FromSettings and hands the card to PrintVisual, while RenderPreview takes its design
 * from the caller. Both paths go through BuildVisual, which picks a colour theme, a greeting and a
 * QR image, then lays out the same blocks (letterhead, greeting, amount, names, scan row, policy)
 * as a portrait stack or a two-column landscape grid. The tree is never hosted in a window, so it
 * must be measured and arranged at the fixed certificate size before it is printed or rendered.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services
{
    /// <summary>
    /// Prints a styled, themed gift certificate. The certificate is a card visual built at
    /// runtime so the layout is theme-able (Style), localised and orientable (portrait 480x672 /
    /// landscape 816x528 at 96 DPI), then printed through the system print dialog. The post-sale
    /// and remaining-balance prints are gated on <see
    /// cref="SalonSettings.GiftCertificatePrintEnabled"/>.
    /// </summary>
    public sealed class GiftCertificatePrintService : IGiftCertificatePrintService
    {
        /// <summary>
        /// Static, so every instance and every certificate share them: Georgia for the greeting,
        /// amount and gift message, Segoe UI for labels, and Consolas for the card code.
        /// </summary>
        private static readonly System.Windows.Media.FontFamily DisplayFont = new("Georgia");
        private static readonly System.Windows.Media.FontFamily BodyFont = new("Segoe UI");
        private static readonly System.Windows.Media.FontFamily MonoFont = new("Consolas");

        /// <summary>
        /// Settings are read again on every print call rather than cached here, so a change to the
        /// saved design applies to the next print.
        /// </summary>
        private readonly ISalonSettingsRepository _settings;
        private readonly IQrCodeService _qr;
        /// <summary>
        /// Used only to get the QR payload for a card while building the visual.
        /// </summary>
        private readonly IGiftCardService _giftCards;
        /// <summary>
        /// Supplies all fixed wording on the card; salon details, names, code and message come from
        /// the settings and the card instead.
        /// </summary>
        private readonly ILanguageService _loc;

        /// <summary>
        /// Only stores the four dependencies; nothing is read or validated until a print or preview
        /// is requested.
        /// </summary>
        public GiftCertificatePrintService(
            ISalonSettingsRepository settings,
            IQrCodeService qr,
            IGiftCardService giftCards,
            ILanguageService loc)
        {
            _settings = settings;
            _qr = qr;
            _giftCards = giftCards;
            _loc = loc;
        }

        /// <summary>
        /// The printers installed on this Windows machine. Never throws; an empty list is
        /// returned when enumeration is unavailable (which usually means "use the Windows
        /// default printer").
        /// </summary>
        public IReadOnlyList<string> ListPrinters()
        {
            // Any exception from enumerating printers is swallowed and turned into the empty list
            // below.
            try
            {
                // InstalledPrinters is a non-generic collection, hence the Cast; blank names are
                // dropped and the rest are sorted case-insensitively by the current culture, so
                // "hp" and "HP" sort next to each other.
                return System.Drawing.Printing.PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Prints the certificate if the feature is enabled. Returns false rather than throwing
        /// when printing fails, so a print failure never fails the already-committed sale.
        /// </summary>
        public async Task<bool> PrintAfterSaleAsync(GiftCard card)
        {
            var settings = await _settings.GetAsync();
            if (!settings.GiftCertificatePrintEnabled)
            {
                // To the caller this false looks the same as a failed or cancelled print.
                return false;
            }
            // Prints the balance as it stands on the card object passed in, which for a just-sold
            // card is its full value; the card is not reloaded.
            return PrintVisual(card, remainingBalance: false, FromSettings(settings));
        }

        /// <summary>
        /// Prints the certificate showing the card's remaining balance, for a card that has
        /// been redeemed. Gated by the same setting as the post-sale print. Returns false when
        /// the card has no balance left or printing is disabled.
        /// </summary>
        public async Task<bool> PrintRemainingAsync(GiftCard card)
        {
            // The balance check comes first, so a card at zero or below returns false without
            // reading settings at all.
            if (card.CurrentBalance <= 0m)
            {
                return false;
            }
            var settings = await _settings.GetAsync();
            if (!settings.GiftCertificatePrintEnabled)
            {
                return false;
            }
            return PrintVisual(card, remainingBalance: true, FromSettings(settings));
        }

        /// <summary>
        /// Prints a sample certificate that ignores the on/off toggle, so staff can verify their
        /// printer/driver settings first. Still honours the chosen orientation and style.
        /// </summary>
        public async Task<bool> PrintTestAsync()
        {
            var settings = await _settings.GetAsync();
            // SampleCard(false) has a 100 balance, distinct To and From names and a message, so
            // the test page shows every names block; the saved printer name and orientation still
            // decide where and how it prints.
            return PrintVisual(SampleCard(remaining: false), remainingBalance: false, FromSettings(settings));
        }

        /// <summary>
        /// Prints the given certificate right now regardless of the on/off toggle, using the
        /// saved design settings.
        /// </summary>
        public async Task<bool> PrintNowAsync(GiftCard card, bool remainingBalance)
        {
            var settings = await _settings.GetAsync();
            // Unlike PrintAfterSaleAsync this skips the GiftCertificatePrintEnabled check, and
            // unlike PrintRemainingAsync it does not refuse a zero balance.
            return PrintVisual(card, remainingBalance, FromSettings(settings));
        }

        /// <summary>
        /// Renders the certificate to 96-DPI pixels using exactly the visual used to print, so
        /// the preview always matches what comes out of the printer. Calls from another thread
        /// are marshalled onto the UI thread.
        /// </summary>
        public BitmapSource RenderPreview(GiftCard card, bool remainingBalance, GiftCertificateDesign design)
        {
            // Application.Current is null when no WPF application is running; the dispatcher is
            // then null and rendering simply runs on the calling thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is { } current && !current.CheckAccess())
            {
                // Invoke blocks the caller until the UI thread has run this same method, whose
                // CheckAccess then succeeds, so the recursion is one level deep.
                return current.Invoke(() => RenderPreview(card, remainingBalance, design));
            }

            // Same build and layout steps as PrintVisual; without Measure, Arrange and
            // UpdateLayout the detached tree has no size and the bitmap would come out blank.
            var visual = BuildVisual(card, remainingBalance, design);
            var size = CertificateSize(design.IsLandscape);
            visual.Measure(size);
            visual.Arrange(new Rect(size));
            visual.UpdateLayout();

            // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly 480x672
            // or 816x528 pixels.
            var bitmap = new RenderTargetBitmap(
                (int)size.Width, (int)size.Height, 96d, 96d, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap read-only, so it can be handed back across the Invoke
            // above and used from any thread.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// The policy body as printed on the certificate - the standard policy with the salon
        /// name and expiry filled in, or (for the Custom kind) the parlour's own wording, falling
        /// back to the standard policy when that wording is blank.
        /// </summary>
        public string ComposePolicyFooter(GiftCard card, GiftCertificateDesign design)
        {
            // A blank salon name becomes the literal Salon, the same fallback the letterhead uses.
            var salon = string.IsNullOrWhiteSpace(design.SalonName) ? "Salon" : design.SalonName.Trim();

            // When the custom text is null or whitespace, the fallback standard text is built with
            // neverExpire false, so its expiry line quotes the card's ExpiresAt date whenever the
            // card has one.
            if (design.IsPolicyCustom)
            {
                // Trimming before the blank test means wording made only of spaces falls back
                // instead of printing an empty footer.
                var custom = design.PolicyText?.Trim();
                if (!string.IsNullOrWhiteSpace(custom))
                {
                    return custom;
                }
                return StandardPolicy(card, salon, false);
            }

            return StandardPolicy(card, salon, design.NeverExpires);
        }

        /// <summary>
        /// Any exception from building, laying out or printing is caught and reported as false; a
        /// cancelled dialog is also false, so callers cannot tell the two apart.
        /// </summary>
        private bool PrintVisual(GiftCard card, bool remainingBalance, GiftCertificateDesign design)
        {
            try
            {
                var visual = BuildVisual(card, remainingBalance, design);
                var size = CertificateSize(design.IsLandscape);
                visual.Measure(size);
                visual.Arrange(new Rect(size));
                visual.UpdateLayout();

                // A PrintDialog is created even when no dialog is shown, because its PrintQueue
                // and PrintTicket are what PrintVisual sends the job through.
                var dialog = new PrintDialog();
                if (!string.IsNullOrWhiteSpace(design.PrinterName))
                {
                    try
                    {
                        // A saved printer name is looked up on the local print server; when it is
                        // found, the dialog is never shown and the job goes straight to that
                        // queue.
                        var server = new LocalPrintServer();
                        dialog.PrintQueue = server.GetPrintQueue(design.PrinterName.Trim());
                    }
                    catch
                    {
                        // Printer no longer installed - fall back to the dialog's own pick.
                        design.PrinterName = null;
                    }
                }

                // This test also covers a failed lookup, because the catch above cleared
                // PrinterName; the cleared value lives only on the design built by FromSettings
                // for this call, not in the saved settings.
                if (string.IsNullOrWhiteSpace(design.PrinterName))
                {
                    // ShowDialog returns a nullable bool; cancelling or closing gives false or
                    // null, and either ends the print with false.
                    if (dialog.ShowDialog() != true)
                    {
                        return false;
                    }
                }

                // Orientation and paper size are set after the dialog, so they override whatever
                // was picked there and the ticket matches the certificate layout.
                dialog.PrintTicket.PageOrientation = design.IsLandscape
                    ? PageOrientation.Landscape
                    : PageOrientation.Portrait;
                try
                {
                    // PageMediaSize takes width and height in 1/96-inch units, so 816x528 is
                    // 8.5x5.5 inches and 480x672 is 5x7 inches, the same figures CertificateSize
                    // returns.
                    dialog.PrintTicket.PageMediaSize = design.IsLandscape
                        ? new PageMediaSize(816d, 528d)
                        : new PageMediaSize(480d, 672d);
                }
                catch
                {
                    // Printers that do not support the exact size keep the ticket's
                    // existing paper size.
                }

                // The job is named after the card code, so a card coded ABC appears in the print
                // queue as Gift ABC.
                dialog.PrintVisual(visual, $"Gift {card.Code}");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private FrameworkElement BuildVisual(GiftCard card, bool remaining, GiftCertificateDesign design)
        {
            // The four theme colours become frozen brushes once per build, and the same brushes
            // are passed to every block.
            var theme = ThemeOf(design.Style);
            var accent = FreezeBrush(theme.Accent);
            var ink = FreezeBrush(theme.Ink);
            var muted = FreezeBrush(theme.Muted);
            var paper = FreezeBrush(theme.Paper);

            var greeting = GreetingOf(design);
            // When there is no recipient, the purchaser becomes the To name; NamesBlock then hides
            // the From line because the two match.
            var to = string.IsNullOrWhiteSpace(card.RecipientName) ? card.PurchaserName : card.RecipientName;

            var size = CertificateSize(design.IsLandscape);
            // The QR image is requested with size argument 200 and later drawn at 92 or 108 units
            // with Uniform stretch; freezing makes it read-only and usable from other threads.
            var qrImage = _qr.GenerateQrImage(_giftCards.GetQrPayload(card), 200);
            qrImage.Freeze();

            UIElement body = design.IsLandscape
                ? LandscapeBody(card, remaining, greeting, to, qrImage, accent, ink, muted, design)
                : PortraitBody(card, remaining, greeting, to, qrImage, accent, ink, muted, design);

            // Width and Height are fixed to the certificate size, so laying out at that size
            // yields the exact card; the body gets what is left inside border and padding, 816 -
            // 8.25 - 38 = 769.75 units wide in landscape.
            return new Border
            {
                Width = size.Width,
                Height = size.Height,
                Background = paper,
                // Accent colour on a thick left edge frames the card.
                BorderBrush = accent,
                BorderThickness = new Thickness(7d, 1.25d, 1.25d, 1.25d),
                CornerRadius = new CornerRadius(16d),
                Padding = new Thickness(20, 16, 18, 14),
                Child = body,
            };
        }

        private UIElement PortraitBody(GiftCard card, bool remaining, string greeting, string to, BitmapSource qr, Brush accent, Brush ink, Brush muted, GiftCertificateDesign design)
        {
            // Only the amount row is star-sized, so it takes all height left over by the auto
            // rows, and the amount panel centres itself vertically in that space.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // letterhead
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // greeting
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // amount
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // names
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // scan row
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // policy

            var header = Letterhead(design, accent, muted, center: true);
            Grid.SetRow(header, 0);
            var greetingText = GreetingLine(greeting, accent, 20, TextAlignment.Center);
            Grid.SetRow(greetingText, 1);
            var amount = AmountBlock(card, remaining, accent, muted, 48, TextAlignment.Center);
            Grid.SetRow(amount, 2);
            var names = NamesBlock(card, to, ink, muted, TextAlignment.Center);
            Grid.SetRow(names, 3);
            // The QR is 92 units here against 108 in landscape, where the scan row has a column of
            // its own.
            var scan = ScanRow(card, qr, 92d, ink, muted, HorizontalAlignment.Center);
            Grid.SetRow(scan, 4);

            grid.Children.Add(header);
            grid.Children.Add(greetingText);
            grid.Children.Add(amount);
            grid.Children.Add(names);
            grid.Children.Add(scan);

            // Policy footer sits in its own final row.
            var policy = PolicyBlock(card, design, muted);
            Grid.SetRow(policy, 5);
            grid.Children.Add(policy);

            return grid;
        }

        private UIElement LandscapeBody(GiftCard card, bool remaining, string greeting, string to, BitmapSource qr, Brush accent, Brush ink, Brush muted, GiftCertificateDesign design)
        {
            // 816 x 528 reads better as a two-column card: message left, scan code right, with
            // the policy running along the bottom edge.
            var grid = new Grid();
            // The 1.35:1 star split divides the 769.75-unit content width into about 442 units for
            // the text column and 328 for the scan column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Row 0 takes all height above the auto-sized policy row, and both columns centre
            // their content vertically within it.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The 12-unit right margin keeps long salon names and messages away from the QR
            // column.
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            left.Children.Add(Letterhead(design, accent, muted, center: false));
            left.Children.Add(GreetingLine(greeting, accent, 22, TextAlignment.Left));
            left.Children.Add(AmountBlock(card, remaining, accent, muted, 44, TextAlignment.Left));
            left.Children.Add(NamesBlock(card, to, ink, muted, TextAlignment.Left));

            var right = ScanRow(card, qr, 108d, ink, muted, HorizontalAlignment.Center);
            right.VerticalAlignment = VerticalAlignment.Center;

            var policy = PolicyBlock(card, design, muted);
            // Spanning both columns gives the policy the full card width along the bottom.
            Grid.SetColumnSpan(policy, 2);
            Grid.SetRow(policy, 1);

            Grid.SetColumn(left, 0);
            Grid.SetColumn(right, 1);
            grid.Children.Add(left);
            grid.Children.Add(right);
            grid.Children.Add(policy);
            return grid;
        }

        private UIElement Letterhead(GiftCertificateDesign design, Brush accent, Brush muted, bool center)
        {
            // Centre alignment is used in portrait and left alignment in landscape, where the
            // letterhead sits in the text column.
            var align = center ? TextAlignment.Center : TextAlignment.Left;
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The salon name is upper-cased with invariant rules, so the result does not depend on
            // the machine's culture.
            panel.Children.Add(new TextBlock
            {
                Text = (string.IsNullOrWhiteSpace(design.SalonName) ? "Salon" : design.SalonName.Trim()).ToUpperInvariant(),
                FontFamily = BodyFont,
                FontSize = 11d,
                FontWeight = FontWeights.SemiBold,
                Foreground = accent,
                TextAlignment = align,
                TextWrapping = TextWrapping.Wrap,
            });

            // Blank address or phone values are dropped before joining, so the separator appears
            // only between two real values: an address alone prints with no dot, and with both
            // blank the second line is omitted.
            var details = new[] { design.Address, design.Phone }
                .Where(v => !string.IsNullOrWhiteSpace(v));
            var detailsLine = string.Join("  ·  ", details);
            if (!string.IsNullOrWhiteSpace(detailsLine))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = detailsLine,
                    FontFamily = BodyFont,
                    FontSize = 10d,
                    Foreground = muted,
                    TextAlignment = align,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }
            return panel;
        }

        /// <summary>
        /// Italic serif in the accent colour; the size is 20 in portrait and 22 in landscape.
        /// </summary>
        private TextBlock GreetingLine(string greeting, Brush accent, double size, TextAlignment align) => new()
        {
            Text = greeting,
            FontFamily = DisplayFont,
            FontSize = size,
            FontStyle = FontStyles.Italic,
            Foreground = accent,
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 4),
        };

        private UIElement AmountBlock(GiftCard card, bool remaining, Brush accent, Brush muted, double size, TextAlignment align)
        {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
            // The small label switches between the remaining-balance and title texts, while the
            // large figure below is CurrentBalance in both cases, formatted as currency for the
            // current culture.
            panel.Children.Add(new TextBlock
            {
                Text = remaining ? _loc.T("GiftCertRemaining") : _loc.T("GiftCertTitle"),
                FontFamily = BodyFont,
                FontSize = 10d,
                FontWeight = FontWeights.SemiBold,
                Foreground = muted,
                TextAlignment = align,
                Margin = new Thickness(0, 0, 0, 2),
            });
            panel.Children.Add(new TextBlock
            {
                Text = card.CurrentBalance.ToString("C"),
                FontFamily = DisplayFont,
                FontSize = size,
                FontWeight = FontWeights.Bold,
                Foreground = accent,
                TextAlignment = align,
            });

            // Only remaining-balance prints add the issued-value line, and only when InitialValue
            // is positive; the sample card with remaining true shows 45 as the figure with the 100
            // issued value passed to this line.
            if (remaining && card.InitialValue > 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = _loc.T("GiftCardIssuedMsg", card.InitialValue),
                    FontFamily = BodyFont,
                    FontSize = 11d,
                    Foreground = muted,
                    TextAlignment = align,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }

            return panel;
        }

        private UIElement NamesBlock(GiftCard card, string to, Brush ink, Brush muted, TextAlignment align)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 8) };
            // The To line is skipped only when both recipient and purchaser are blank.
            if (!string.IsNullOrWhiteSpace(to))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = _loc.T("GiftCertTo") + "  " + to,
                    FontFamily = BodyFont,
                    FontSize = 14d,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ink,
                    TextAlignment = align,
                });
            }
            // The case-insensitive comparison keeps names such as Sam and SAM from printing as
            // both To and From.
            if (!string.IsNullOrWhiteSpace(card.PurchaserName) && !string.Equals(card.PurchaserName, to, StringComparison.OrdinalIgnoreCase))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = _loc.T("GiftCertFrom") + "  " + card.PurchaserName,
                    FontFamily = BodyFont,
                    FontSize = 13d,
                    Foreground = muted,
                    TextAlignment = align,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }
            // The message is trimmed and wrapped in curly quotes; a blank or whitespace message
            // adds nothing.
            if (!string.IsNullOrWhiteSpace(card.Message))
            {
                // The gift message is set in italic serif so it reads as a personal note.
                panel.Children.Add(new TextBlock
                {
                    Text = "“" + card.Message.Trim() + "”",
                    FontFamily = DisplayFont,
                    FontSize = 13d,
                    FontStyle = FontStyles.Italic,
                    Foreground = muted,
                    TextAlignment = align,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                });
            }
            return panel;
        }

        private FrameworkElement ScanRow(GiftCard card, BitmapSource qr, double qrSize, Brush ink, Brush muted, HorizontalAlignment align)
        {
            // The code text and its caption sit to the left of the QR image in one horizontal row.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = align,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 8),
            };

            var codeBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            codeBlock.Children.Add(new TextBlock
            {
                Text = card.Code,
                FontFamily = MonoFont,
                FontSize = 13d,
                FontWeight = FontWeights.SemiBold,
                Foreground = ink,
            });
            codeBlock.Children.Add(new TextBlock
            {
                Text = _loc.T("GiftCertScan"),
                FontFamily = BodyFont,
                FontSize = 10d,
                Foreground = muted,
                Margin = new Thickness(0, 3, 0, 0),
            });
            row.Children.Add(codeBlock);

            // The QR always sits on a white tile with 6 units of padding, whatever the theme's
            // paper colour.
            row.Children.Add(new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(8d),
                Padding = new Thickness(6d),
                Child = new Image { Source = qr, Width = qrSize, Height = qrSize, Stretch = Stretch.Uniform },
            });
            return row;
        }

        private UIElement PolicyBlock(GiftCard card, GiftCertificateDesign design, Brush muted)
        {
            // An empty TextBlock is returned instead of null, so both layouts can always place and
            // add the policy element without checks.
            if (!design.ShowPolicy)
            {
                return new TextBlock();
            }

            // The composed footer can still be blank, for example when the policy strings it joins
            // are empty, and then the same empty placeholder is used.
            var footer = ComposePolicyFooter(card, design);
            if (string.IsNullOrWhiteSpace(footer))
            {
                return new TextBlock();
            }

            // Small 8.5-unit text with a fixed 12-unit line height keeps the wrapped policy lines
            // compact along the bottom of the card.
            return new TextBlock
            {
                Text = footer,
                FontFamily = BodyFont,
                FontSize = 8.5,
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                LineHeight = 12,
                Margin = new Thickness(0, 4, 0, 0),
            };
        }

        /// <summary>
        /// Produces three lines: where the card is valid, the no-cash rule, and the reprint
        /// sentence with the expiry sentence appended after a space.
        /// </summary>
        private string StandardPolicy(GiftCard card, string salon, bool neverExpire)
        {
            // A never-expires card has no expiry date - the policy says so instead of quoting
            // a date.
            var expiryLine = !neverExpire && card.ExpiresAt is { } expires
                ? _loc.T("GiftCertPolicyExpiresOn", expires.ToString("d"))
                : _loc.T("GiftCertPolicyNoExpireLine");

            // The expiry date uses the current culture's short date pattern; a card with no
            // ExpiresAt gets the no-expiry line even when neverExpire is false.
            return string.Join(System.Environment.NewLine, new[]
            {
                _loc.T("GiftCertPolicyValidAt", salon),
                _loc.T("GiftCertPolicyNoCash"),
                _loc.T("GiftCertPolicyReprint") + " " + expiryLine
            });
        }

        /// <summary>
        /// Apart from a custom greeting, the text is looked up by a key built from the normalized
        /// style, so a style normalized to Birthday reads GiftCertGreetingBirthday.
        /// </summary>
        private string GreetingOf(GiftCertificateDesign design)
        {
            // A custom greeting that is null or whitespace falls back to the Classic greeting
            // rather than printing nothing.
            if (design.IsCustom)
            {
                var text = design.CustomText?.Trim();
                return string.IsNullOrWhiteSpace(text) ? _loc.T("GiftCertGreetingClassic") : text;
            }

            // Per-style greeting, so the themes are told apart by more than their palette.
            return _loc.T("GiftCertGreeting" + GiftCertificateStyles.Normalize(design.Style));
        }

        /// <summary>
        /// A frozen brush can be shared across the visual tree and across the render and print
        /// passes without WPF copying it per element.
        /// </summary>
        private static SolidColorBrush FreezeBrush(Color color)
        {
            // CanFreeze is checked first because Freeze throws on an object that cannot be frozen.
            var brush = new SolidColorBrush(color);
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }
            return brush;
        }

        /// <summary>
        /// These two sizes drive the card border, the layout pass and the preview bitmap, and they
        /// match the PageMediaSize values set in PrintVisual.
        /// </summary>
        private static Size CertificateSize(bool landscape) =>
            landscape ? new Size(816d, 528d) : new Size(480d, 672d);

        /// <summary>
        /// Unknown values fall back to the Classic look rather than throwing - a stored value can
        /// outlive a theme being removed.
        /// </summary>
        private static Theme ThemeOf(string style) => GiftCertificateStyles.Normalize(style) switch
        {
            "Christmas" => new Theme(
                Accent: Color.FromRgb(0xB9, 0x1C, 0x1C),
                Paper: Color.FromRgb(0xFF, 0xFB, 0xFA),
                Ink: Color.FromRgb(0x45, 0x0A, 0x0A),
                Muted: Color.FromRgb(0x7F, 0x1D, 0x1D)),
            "NewYear" => new Theme(
                Accent: Color.FromRgb(0xD4, 0xAF, 0x37),
                Paper: Color.FromRgb(0x0F, 0x17, 0x2A),
                Ink: Color.FromRgb(0xF8, 0xFA, 0xFC),
                Muted: Color.FromRgb(0x94, 0xA3, 0xB8)),
            "Birthday" => new Theme(
                Accent: Color.FromRgb(0xC0, 0x26, 0xD3),
                Paper: Color.FromRgb(0xFD, 0xF4, 0xFF),
                Ink: Color.FromRgb(0x4A, 0x04, 0x4E),
                Muted: Color.FromRgb(0x86, 0x19, 0x8F)),
            "Valentine" => new Theme(
                Accent: Color.FromRgb(0xBE, 0x12, 0x3C),
                Paper: Color.FromRgb(0xFF, 0xF6, 0xF8),
                Ink: Color.FromRgb(0x4C, 0x05, 0x19),
                Muted: Color.FromRgb(0x9F, 0x12, 0x39)),
            "ThankYou" => new Theme(
                Accent: Color.FromRgb(0xB4, 0x53, 0x09),
                Paper: Color.FromRgb(0xFF, 0xFB, 0xF5),
                Ink: Color.FromRgb(0x43, 0x14, 0x07),
                Muted: Color.FromRgb(0x9A, 0x34, 0x12)),
            _ => new Theme(
                Accent: Color.FromRgb(0x0F, 0x76, 0x6E),
                Paper: Color.FromRgb(0xF8, 0xFA, 0xFA),
                Ink: Color.FromRgb(0x13, 0x4E, 0x4A),
                Muted: Color.FromRgb(0x47, 0x55, 0x69)),
        };

        /// <summary>
        /// Accent colours the frame, salon name, greeting and amount; Paper fills the card; Ink is
        /// for the To line and the code; Muted is for labels, address line, issued value, From
        /// line, message, scan caption and policy.
        /// </summary>
        private readonly record struct Theme(Color Accent, Color Paper, Color Ink, Color Muted);

        /// <summary>
        /// Builds the design to print from the saved settings.
        /// </summary>
        private static GiftCertificateDesign FromSettings(SalonSettings settings) => new()
        {
            Orientation = GiftCertificateOrientations.Normalize(settings.GiftCertificateOrientation),
            Style = GiftCertificateStyles.Normalize(settings.GiftCertificateStyle),
            CustomText = settings.GiftCertificateCustomText,
            SalonName = settings.SalonName,
            Phone = settings.Phone,
            Address = settings.Address,
            PrinterName = settings.GiftCertificatePrinterName,
            ShowPolicy = settings.GiftCertificateShowPolicy,
            PolicyKind = GiftCertificatePolicies.Normalize(settings.GiftCertificatePolicyKind),
            PolicyText = settings.GiftCertificatePolicyText,
        };

        /// <summary>
        /// Placeholder card for a preview or a test print - no recorded sale behind it.
        /// </summary>
        public static GiftCard SampleCard(bool remaining) => new()
        {
            Code = "GIFT-12345-67",
            InitialValue = 100m,
            CurrentBalance = remaining ? 45m : 100m,
            RecipientName = "Alex",
            PurchaserName = "Sam",
            Message = remaining ? string.Empty : "Enjoy your visit",
            ExpiresAt = DateTime.Today.AddYears(1),
        };
    }
}
