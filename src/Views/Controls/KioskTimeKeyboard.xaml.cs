/*
 * Edits one target TextBox at a time, and each keystroke is written straight into its Text and
 * pushed to its binding source. ShowFor, ShowDocked and ShowUnderField pick the target, the mode
 * and the layout. Time mode keeps up to four typed digits in _digits plus an AM/PM flag and
 * renders them as "h:mm AM". Number mode appends characters to _numberText. Under-field placement
 * is recomputed on every LayoutUpdated while anchored. HidePad drops the target and restores the
 * default layout, and Done raises Completed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SalonManagement.Helpers;

namespace SalonManagement.Views.Controls
{
    /// <summary>
    /// On-screen kiosk keypad with two modes sharing one visual style:
    ///   • time mode   — 12-hour clock with an AM/PM toggle and four preset times.
    ///   • number mode — digits, a decimal point and backspace, for amounts, cash and quantities.
    /// <see cref="ShowFor"/> aims a single instance at the field being edited.
    /// </summary>
    public partial class KioskTimeKeyboard : UserControl
    {
        /// <summary>
        /// Defaults to true. Every Show method sets it from the target's Tag, so any tag other than
        /// "number", including a null Tag, opens time mode.
        /// </summary>
        public static readonly DependencyProperty IsTimeModeProperty = DependencyProperty.Register(
            nameof(IsTimeMode), typeof(bool), typeof(KioskTimeKeyboard), new PropertyMetadata(true));

        public bool IsTimeMode
        {
            get => (bool)GetValue(IsTimeModeProperty);
            set => SetValue(IsTimeModeProperty, value);
        }

        /// <summary>
        /// The field being edited, or null while hidden. SetField does nothing when this is null.
        /// </summary>
        private TextBox        _target;
        private FrameworkElement _anchorHost;
        /// <summary>
        /// Set on every show so that the first digit or decimal point replaces the existing value
        /// instead of appending to it.
        /// </summary>
        private bool           _replaceNext;
        private bool           _isPm;
        private bool           _anchoredUnderField;
        /// <summary>
        /// When set, Done only raises Completed and leaves the pad open, and HidePad runs even if
        /// the pad is already collapsed.
        /// </summary>
        private bool           _isDocked;
        /// <summary>
        /// Typed time digits, at most four. With three or four digits, the last two are minutes;
        /// for example "930" means 9:30.
        /// </summary>
        private string         _digits = string.Empty;
        private string         _numberText = string.Empty;
        /// <summary>
        /// Kept so DetachSecretWatch can remove the same handler from the same box later.
        /// </summary>
        private DependencyPropertyDescriptor _revealDesc;

        public KioskTimeKeyboard()
        {
            InitializeComponent();
            Focusable = false;
            IsTabStop = false;
            // Re-placing after each layout pass keeps the anchored window under its field when the
            // field moves, for example after scrolling.
            LayoutUpdated += (_, _) =>
            {
                if (_anchoredUnderField && _target != null && _anchorHost != null && IsVisible)
                    PlaceUnderTarget();
            };
        }

        /// <summary>Only time and plain-number fields use kiosk input (letters stay on the OS keyboard).</summary>
        public static bool Supports(TextBox box)
        {
            var tag = box.Tag as string;
            return tag == "time" || tag == "number";
        }

        /// <summary>
        /// Walks the visual parents upward from the element, so the result is true for the keypad
        /// itself or anything nested inside it.
        /// </summary>
        public bool Contains(DependencyObject element)
        {
            for (; element != null; element = VisualTreeHelper.GetParent(element))
            {
                if (ReferenceEquals(element, this))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Passes no anchor host, so the pad never anchors here. Number fields get the windowed or
        /// parent-docked layout, time fields the reset layout, and the docked flag is cleared.
        /// </summary>
        public void ShowFor(TextBox box, bool dockToParent = false) => ShowFor(box, dockToParent, null);

        /// <summary>Edge-attached full surface that fills its parent.</summary>
        public void ShowDocked(TextBox box)
        {
            // Must run before _target is replaced, because the detach removes the handler from the
            // current _target.
            DetachSecretWatch();
            _target             = box;
            _anchorHost         = null;
            _anchoredUnderField = false;
            _isDocked           = true;
            _replaceNext        = true;
            IsTimeMode          = box.Tag as string != "number";

            // Whatever ApplyPadLayout sets is overridden just below: the pad stretches in both
            // directions with no margin, corners or border, in either mode.
            ApplyPadLayout(dockToParent: true, underField: false);
            MaxWidth               = double.PositiveInfinity;
            Width                  = double.NaN;
            MinHeight              = 0;
            Height                 = double.NaN;
            HorizontalAlignment    = HorizontalAlignment.Stretch;
            VerticalAlignment      = VerticalAlignment.Stretch;
            Margin                 = new Thickness(0);
            if (PadChrome != null)
            {
                PadChrome.CornerRadius    = new CornerRadius(0);
                PadChrome.BorderThickness = new Thickness(0);
                PadChrome.Margin          = new Thickness(0);
                PadChrome.Padding         = new Thickness(10, 8, 10, 8);
            }

            ApplyPrompt(box);
            if (IsTimeMode)
                LoadTime(box.Text);
            else
            {
                _numberText        = box.Text ?? string.Empty;
                PreviewText.Text   = FormatNumberPreview(_numberText);
            }

            AttachSecretWatch(box);
            Visibility = Visibility.Visible;
            // Selecting all shows the user that the first key will replace the value, which
            // matches _replaceNext.
            box.Focus();
            box.SelectAll();
        }

        /// <summary>Small numeric window under the amount/cash field (kiosk overlay).</summary>
        public void ShowUnderField(TextBox box, FrameworkElement host)
        {
            // Cleared here because ShowFor keeps _isDocked untouched when it does anchor, so a
            // previous docked state would otherwise survive.
            _isDocked = false;
            ShowFor(box, dockToParent: false, anchorHost: host);
        }

        private void ShowFor(TextBox box, bool dockToParent, FrameworkElement anchorHost)
        {
            DetachSecretWatch();
            _target             = box;
            _anchorHost         = anchorHost;
            // Anchoring applies only to number fields. A time field given a host falls back to the
            // non-anchored layout.
            _anchoredUnderField = anchorHost != null && box.Tag as string == "number";
            if (!_anchoredUnderField)
                _isDocked = false;
            _replaceNext        = true;
            IsTimeMode          = box.Tag as string != "number";

            ApplyPadLayout(dockToParent, _anchoredUnderField);

            ApplyPrompt(box);
            if (IsTimeMode)
                LoadTime(box.Text);
            else
            {
                _numberText      = box.Text ?? string.Empty;
                PreviewText.Text = FormatNumberPreview(_numberText);
            }

            AttachSecretWatch(box);
            Visibility = Visibility.Visible;
            // This first placement uses current sizes. Before the pad's first layout its
            // ActualHeight is 0, so PlaceUnderTarget estimates with MinHeight.
            if (_anchoredUnderField)
                PlaceUnderTarget();

            box.Focus();
            box.SelectAll();
            // Bringing the field into view can scroll and move it, which is one reason placement
            // is repeated once pending layout at Loaded priority has run.
            box.BringIntoView();

            if (_anchoredUnderField)
                Dispatcher.BeginInvoke(new Action(PlaceUnderTarget), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Header wording for the active keypad (clock, phone, etc.).</summary>
        private void ApplyPrompt(TextBox box)
        {
            if (PromptText == null)
                return;

            if (IsTimeMode)
                PromptText.Text = TryFindResource("Loc.TimeKeyboardTitle") as string ?? "Please enter the time:";
            else
                PromptText.Text = KioskField.ResolvePrompt(box);
        }

        public void HidePad()
        {
            // Skips the work only when the pad is already hidden and not docked.
            if (Visibility != Visibility.Visible && !_isDocked)
                return;

            // Detaching needs the old _target, so it runs before _target is cleared. Afterwards
            // SetField is a no-op.
            DetachSecretWatch();
            Visibility          = Visibility.Collapsed;
            _target             = null;
            _anchorHost         = null;
            _anchoredUnderField = false;
            _isDocked           = false;
            ResetPadLayout();
        }

        /// <summary>
        /// Sizes the pad to the field's width clamped to 360–440 and sets its top-left position via
        /// Margin in host coordinates. It flips above the field on bottom overflow, shifts left on
        /// right overflow, and keeps an 8px edge. Example: host 1000×800, field at (50,600), height
        /// 40 → pos (50,648). With panelH 460, 648+460 exceeds 792, so y = max(8, 648−460−40−16) =
        /// 132. The pad's bottom edge is then at 592, 8px above the field.
        /// </summary>
        private void PlaceUnderTarget()
        {
            if (_target == null || _anchorHost == null || !IsVisible)
                return;

            if (!_target.IsVisible || _anchorHost.ActualWidth <= 0)
                return;

            try
            {
                // TranslatePoint throws when the two elements share no common visual ancestor; the
                // catch below swallows that.
                var pos = _target.TranslatePoint(new Point(0, _target.ActualHeight + 8), _anchorHost);
                double pad = Math.Clamp(_target.ActualWidth, 360, 440);
                Width             = pad;
                MaxWidth          = pad;
                MinHeight         = 460;
                HorizontalAlignment = HorizontalAlignment.Left;
                VerticalAlignment   = VerticalAlignment.Top;

                double x = pos.X;
                double y = pos.Y;
                double panelH = ActualHeight > 0 ? ActualHeight : MinHeight;

                if (y + panelH > _anchorHost.ActualHeight - 8)
                    y = Math.Max(8, pos.Y - panelH - _target.ActualHeight - 16);

                if (x + pad > _anchorHost.ActualWidth - 8)
                    x = Math.Max(8, _anchorHost.ActualWidth - pad - 8);

                if (x < 8)
                    x = 8;
                if (y < 8)
                    y = 8;

                Margin = new Thickness(x, y, 0, 0);
            }
            catch
            {
                // Field not laid out yet — next LayoutUpdated will retry.
            }
        }

        /// <summary>
        /// In time mode this always uses the reset layout. Number mode chooses one of three
        /// layouts: under the field (chrome only, since PlaceUnderTarget sets size and position),
        /// full parent width, or a 420-wide bottom-centred window.
        /// </summary>
        private void ApplyPadLayout(bool dockToParent, bool underField)
        {
            if (IsTimeMode)
            {
                ResetPadLayout();
                return;
            }

            if (underField)
            {
                if (PadChrome != null)
                {
                    PadChrome.CornerRadius = new CornerRadius(16);
                    PadChrome.BorderThickness = new Thickness(1.5);
                    PadChrome.Margin = new Thickness(0);
                    PadChrome.Padding = new Thickness(10, 8, 10, 8);
                }
                return;
            }

            if (dockToParent) // full surface (e.g. booking panel)
            {
                MaxWidth             = double.PositiveInfinity;
                Width                = double.NaN;
                HorizontalAlignment  = HorizontalAlignment.Stretch;
                VerticalAlignment    = VerticalAlignment.Bottom;
                MinHeight            = 360;
                Margin               = new Thickness(0);
                if (PadChrome != null)
                {
                    PadChrome.CornerRadius = new CornerRadius(16, 16, 0, 0);
                    PadChrome.BorderThickness = new Thickness(0, 1.5, 0, 0);
                    PadChrome.Margin = new Thickness(0);
                    PadChrome.Padding = new Thickness(10, 8, 10, 8);
                }
                return;
            }

            // Windowed: fixed-size floating window docked to the bottom so it
            // doesn't cover the whole viewport and the parent UI stays visible.
            MaxWidth             = 420;
            Width                = 420;
            HorizontalAlignment  = HorizontalAlignment.Center;
            VerticalAlignment    = VerticalAlignment.Bottom;
            MinHeight            = 460;
            Margin               = new Thickness(0);
            if (PadChrome != null)
            {
                PadChrome.CornerRadius = new CornerRadius(18);
                PadChrome.BorderThickness = new Thickness(1.5, 1.5, 1.5, 0);
                PadChrome.Margin = new Thickness(0);
                PadChrome.Padding = new Thickness(16, 12, 16, 12);
            }
        }

        /// <summary>
        /// A full-width bottom strip with rounded top corners. It is used for time mode and after
        /// hiding, so each show starts from a known state.
        /// </summary>
        private void ResetPadLayout()
        {
            MaxWidth            = double.PositiveInfinity;
            Width               = double.NaN;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment   = VerticalAlignment.Bottom;
            MinHeight           = 420;
            Margin              = new Thickness(0);
            if (PadChrome != null)
            {
                PadChrome.CornerRadius = new CornerRadius(18, 18, 0, 0);
                PadChrome.BorderThickness = new Thickness(0, 1.5, 0, 0);
                PadChrome.Margin = new Thickness(0);
                PadChrome.Padding = new Thickness(16, 12, 16, 12);
            }
        }

        // ── Digits ────────────────────────────────────────────────────────────

        private void OnDigit(object sender, RoutedEventArgs e)
        {
            // Each digit button carries its digit as a string Tag. Senders without one are
            // ignored.
            if (sender is not FrameworkElement fe || fe.Tag is not string digit)
                return;

            // After a show, typing 5 over "120" yields "5", not "1205". Both buffers are cleared
            // because the mode may have changed since they were last used.
            if (_replaceNext)
            {
                _digits     = string.Empty;
                _numberText = string.Empty;
                _replaceNext = false;
            }

            if (IsTimeMode)
            {
                if (_digits.Length >= 4)
                    return; // HH:MM already complete

                _digits += digit;
                PushTime();
            }
            else
            {
                // A MaxLength of 0 means unlimited in WPF, so a cap of 12 characters is used
                // instead.
                int max = _target?.MaxLength > 0 ? _target.MaxLength : 12;
                if (_numberText.Length >= max)
                    return;

                // Characters are appended as typed, so leading zeros such as "007" are kept.
                _numberText += digit;
                SetField(_numberText);
            }
        }

        private void OnDecimalPoint(object sender, RoutedEventArgs e)
        {
            if (!IsTimeMode)
            {
                if (_replaceNext)
                {
                    _numberText  = string.Empty;
                    _replaceNext = false;
                }

                // Only one point is allowed. A point on empty text gives "." with no leading zero
                // added.
                if (!_numberText.Contains('.'))
                {
                    _numberText += ".";
                    SetField(_numberText);
                }
            }
        }

        private void OnPreset(object sender, RoutedEventArgs e)
        {
            // The preset's Tag is a 24-hour "HH:mm" string, parsed by ApplyTwentyFour into 12-hour
            // digits plus the AM/PM flag.
            if (sender is FrameworkElement fe && fe.Tag is string hhmm)
                ApplyTwentyFour(hhmm);
        }

        private void OnAm(object sender, RoutedEventArgs e)
        {
            _isPm        = false;
            // Clearing _replaceNext means a following digit appends to the loaded time rather than
            // starting over. PushTime writes the field even when no digits exist, giving "12:00
            // AM".
            _replaceNext = false;
            PushTime();
        }

        private void OnPm(object sender, RoutedEventArgs e)
        {
            _isPm        = true;
            _replaceNext = false;
            PushTime();
        }

        private void OnBackspace(object sender, RoutedEventArgs e)
        {
            _replaceNext = false;
            if (IsTimeMode)
            {
                if (_digits.Length == 0)
                    return;

                // For example "1045" becomes "104", which ParseDigits reads as 1:04.
                _digits = _digits[..^1];
                PushTime();
            }
            else
            {
                if (_numberText.Length == 0)
                    return;

                _numberText = _numberText[..^1];
                SetField(_numberText);
            }
        }

        /// <summary>
        /// Raised by Done in both the docked and floating cases.
        /// </summary>
        public event EventHandler Completed;

        private void OnDone(object sender, RoutedEventArgs e)
        {
            // A docked keypad stays open; it only reports completion.
            if (_isDocked)
            {
                Completed?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Clear WPF focus first, then hide the keypad.
            Keyboard.ClearFocus();
            HidePad();
            // Raised after HidePad, so handlers already see the pad collapsed with no target.
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only fills _digits and the preview; the field text is untouched until a key is pressed.
        /// "14:30" parses as a TimeSpan, and "2:30 PM" parses through DateTime. Unparseable or
        /// empty text leaves no digits and AM, shown as "--:-- AM".
        /// </summary>
        private void LoadTime(string raw)
        {
            if (!TimeSpan.TryParse(raw, out var span))
            {
                if (DateTime.TryParse(raw, out var dt))
                    span = dt.TimeOfDay;
                else
                {
                    _digits = string.Empty;
                    _isPm   = false;
                    RefreshPreview();
                    PaintPeriod();
                    return;
                }
            }

            int h24 = span.Hours;
            _isPm = h24 >= 12;
            // Converts 24-hour to 12-hour: 0 becomes 12 AM, 12 becomes 12 PM, 14 becomes 2 PM.
            // Times like 14:30 are stored as "0230".
            int h12 = h24 % 12;
            if (h12 == 0)
                h12 = 12;

            _digits = $"{h12:00}{span.Minutes:00}";
            RefreshPreview();
            PaintPeriod();
        }

        private void ApplyTwentyFour(string hhmm)
        {
            _replaceNext = false;
            if (!TimeSpan.TryParse(hhmm, out var span))
                return;

            int h24 = span.Hours;
            _isPm = h24 >= 12;
            int h12 = h24 % 12;
            if (h12 == 0) h12 = 12;

            _digits = $"{h12:00}{span.Minutes:00}";
            PushTime();
        }

        private void PushTime()
        {
            var (hour12, minute) = ParseDigits(_digits);
            string suffix        = _isPm ? "PM" : "AM";
            // The hour is not zero-padded, so digits "0230" with PM write "2:30 PM".
            SetField($"{hour12}:{minute:00} {suffix}");
            RefreshPreview();
            PaintPeriod();
        }

        /// <summary>
        /// Empty input means 12:00. One or two digits are the hour only. With three or four digits
        /// the last two are minutes, clamped to 0–59: "930" gives 9:30 and "1275" gives 12:59.
        /// </summary>
        private static (int hour12, int minute) ParseDigits(string digits)
        {
            if (digits.Length == 0)
                return (12, 0);

            int hour;
            int minute = 0;

            if (digits.Length <= 2)
                hour = ClampHour(int.Parse(digits));
            else
            {
                string hourPart = digits[..^2];
                string minPart  = digits[^2..];
                hour   = ClampHour(int.Parse(hourPart));
                minute = Math.Clamp(int.Parse(minPart), 0, 59);
            }

            return (hour, minute);
        }

        private static int ClampHour(int hour)
        {
            // Any hour outside 1–12 becomes 12; for example 0 and 13 both give 12, while 7 stays
            // 7.
            if (hour <= 0) return 12;
            if (hour <= 12) return hour;
            return 12;
        }

        private void RefreshPreview()
        {
            if (!IsTimeMode)
            {
                PreviewText.Text = FormatNumberPreview(_numberText);
                return;
            }

            var (h, m) = ParseDigits(_digits);
            string suffix = _isPm ? "PM" : "AM";
            // Shows dashes until a digit exists, even though PushTime would write 12:00 to the
            // field.
            PreviewText.Text = _digits.Length == 0 ? "--:-- " + suffix : $"{h}:{m:00} {suffix}";
        }

        private void PaintPeriod()
        {
            Brush teal     = TryFindResource("Brush.TealMid") as Brush ?? Brushes.Teal;
            Brush surface  = TryFindResource("Brush.Surface") as Brush ?? Brushes.White;
            Brush onColor  = Brushes.White;
            Brush offColor = TryFindResource("Brush.Ink") as Brush ?? Brushes.Black;

            // The active period gets teal with white text, the other the surface colour with ink
            // text. Built-in brushes are used when the resources are missing.
            AmButton.Background = _isPm ? surface : teal;
            AmButton.Foreground = _isPm ? offColor : onColor;
            PmButton.Background = _isPm ? teal : surface;
            PmButton.Foreground = _isPm ? onColor : offColor;
        }

        private void SetField(string value)
        {
            if (_target == null)
                return;

            _target.Text           = value;
            // The caret is put at the end so further typing continues after the value.
            _target.CaretIndex     = value.Length;
            // Push the value to the binding source right away.
            _target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

            // In time mode, PushTime refreshes the preview instead.
            if (!IsTimeMode)
                PreviewText.Text = FormatNumberPreview(value);
        }

        /// <summary>On-screen readout: full digits, or clean bullets for secret cash fields.</summary>
        private string FormatNumberPreview(string raw)
        {
            string text = raw ?? string.Empty;
            // Secret fields always show KioskField's masked text regardless of raw. Otherwise
            // empty or blank input reads "0".
            if (_target != null && KioskField.GetIsSecret(_target))
                return KioskField.MaskedPreview(_target);
            return string.IsNullOrWhiteSpace(text) ? "0" : text;
        }

        // Keep the readout in sync when the field flips between masked and revealed
        // while the keypad is open.
        private void AttachSecretWatch(TextBox box)
        {
            // The handler stays registered on the box until RemoveValueChanged, which is why every
            // show and hide detaches first.
            _revealDesc = DependencyPropertyDescriptor.FromProperty(KioskField.RevealProperty, typeof(TextBox));
            _revealDesc?.AddValueChanged(box, OnSecretChanged);
        }

        private void DetachSecretWatch()
        {
            // Relies on _target still being the watched box, so this must run before _target
            // changes.
            if (_target != null && _revealDesc != null)
                _revealDesc.RemoveValueChanged(_target, OnSecretChanged);
            _revealDesc = null;
        }

        private void OnSecretChanged(object sender, EventArgs e)
        {
            // Time mode has no masked readout, so only number mode refreshes.
            if (!IsTimeMode)
                PreviewText.Text = FormatNumberPreview(_numberText);
        }
    }
}
