using System;
using SalonManagement.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Keyboard = System.Windows.Input.Keyboard;

namespace SalonManagement.Views.Controls;

/// <summary>
/// Kiosk form pad. It never holds form data; it edits the one box handed to <see cref="ShowFor"/>.
/// Two layouts: QWERTY (names/text) auto-shifts; a dedicated digits row is shown for free text;
/// id numbers get a dial pad. Values flow into the bound VM property via UpdateSource(), so the
/// pad needs no knowledge of any particular dialog.
/// </summary>
public partial class RegisterTouchKeyboard : UserControl
{
    private TextBox?       _target;
    /// <summary>
    /// True after ShowFor, so the first key replaces the whole selected value instead of appending
    /// to it; any edit key clears it.
    /// </summary>
    private bool           _replaceNext;
    /// <summary>
    /// Caps and one-shot shift are mutually exclusive: turning either on turns the other off.
    /// </summary>
    private bool           _capsLock;
    private bool           _shiftOnce;

    private static readonly SolidColorBrush ModActiveBrush = CreateBrush("#D8F0EA");
    private static readonly SolidColorBrush ModIdleBrush   = CreateBrush("#F7FAF9");
    /// <summary>
    /// Kept so the Reveal watch can be removed from the same box it was added to.
    /// </summary>
    private DependencyPropertyDescriptor? _revealDesc;

    public RegisterTouchKeyboard()
    {
        InitializeComponent();
        // Keep the cashier's caret in the box — never take focus on tap.
        Focusable   = false;
        IsTabStop   = false;
        Loaded += (_, _) => UpdateModifierVisuals();
    }

    // ---------------- eligibility ----------------

    /// <summary>Decides whether a TextBox opts into the pad via its <c>Tag</c> kind.</summary>
    public static bool Supports(TextBox box) =>
        box.Tag is string kind && kind is "name" or "text" or "number";

    /// <summary>Reports whether <paramref name="element"/> lives inside the pad.</summary>
    public bool Contains(DependencyObject? element)
    {
        // Walks visual parents up to the root; a null element returns false.
        while (element is not null)
        {
            if (ReferenceEquals(element, this))
            {
                return true;
            }

            element = VisualTreeHelper.GetParent(element);
        }

        return false;
    }

    // ---------------- show / hide ----------------

    public void ShowFor(TextBox box)
    {
        // Must run before _target is replaced, because detaching uses the old _target.
        DetachSecretWatch();

        _target       = box;
        // Matches the SelectAll below: typing overwrites the selected value, while backspace or
        // clear works on it as it stands.
        _replaceNext  = true;
        _capsLock     = false;
        _shiftOnce    = false;
        UpdateModifierVisuals();

        string? kind = box.Tag as string;
        bool dial = kind == "number";
        LetterPad.Visibility = dial ? Visibility.Collapsed : Visibility.Visible;
        NumberPad.Visibility  = dial ? Visibility.Visible  : Visibility.Collapsed;
        // DigitRow shows only for "text"; "name" gets letters alone and "number" gets the dial
        // pad.
        if (DigitRow is not null)
        {
            DigitRow.Visibility = kind == "text"
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Preview: who this pad edits + the value so far.
        PromptText.Text  = KioskField.ResolvePrompt(box);
        PreviewText.Text = KioskField.MaskedPreview(box);
        AttachSecretWatch(box);

        Visibility     = Visibility.Visible;
        box.SelectAll();
    }

    public void HidePad()
    {
        // Hiding twice is harmless; an already hidden pad keeps its state.
        if (Visibility != Visibility.Visible)
        {
            return;
        }

        // Detach before clearing _target, or the Reveal handler stays on the old box.
        DetachSecretWatch();
        Visibility    = Visibility.Collapsed;
        _target       = null;
        _capsLock     = false;
        _shiftOnce    = false;
        UpdateModifierVisuals();
    }

    // ---------------- key handling ----------------

    private void OnKey(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string key })
        {
            Append(key);
        }
    }

    private void OnSpace(object sender, RoutedEventArgs e) => Append(" ");

    private void OnShift(object sender, RoutedEventArgs e)
    {
        // Tapping shift again cancels a pending one-shot shift.
        _shiftOnce = !_shiftOnce;
        if (_shiftOnce)
        {
            _capsLock = false;
        }
        UpdateModifierVisuals();
    }

    private void OnCaps(object sender, RoutedEventArgs e)
    {
        _capsLock = !_capsLock;
        if (_capsLock)
        {
            _shiftOnce = false;
        }
        UpdateModifierVisuals();
    }

    // CLEAR is unmistakably "empty the box"; the X is the delete-last key.
    private void OnClear(object sender, RoutedEventArgs e)
    {
        _replaceNext = false;
        SetText(string.Empty);
    }

    private void OnBackspace(object sender, RoutedEventArgs e)
    {
        if (_target is null)
        {
            return;
        }

        _replaceNext = false;
        string current = _target.Text ?? string.Empty;
        if (current.Length == 0)
        {
            return;
        }

        // Deletes the last character only; on an empty box nothing changes.
        SetText(current[..^1]);
    }

    private void OnDone(object sender, RoutedEventArgs e)
    {
        // Drop focus without triggering our own focus handler to reopen.
        Keyboard.ClearFocus();
        HidePad();
    }

    // ---------------- text editing ----------------

    private void Append(string key)
    {
        if (_target is null)
        {
            return;
        }

        // With _replaceNext set the current text is dropped, so the first key after ShowFor starts
        // a fresh value.
        string baseValue = _replaceNext ? string.Empty : (_target.Text ?? string.Empty);
        _replaceNext = false;

        // Only single letters are cased; digits and space pass through unchanged.
        if (key.Length == 1 && char.IsLetter(key[0]))
        {
            if (_capsLock || _shiftOnce)
            {
                key = key.ToUpperInvariant();
                // One-shot shift is used up by one letter; under caps it stays off.
                if (_shiftOnce && !_capsLock)
                {
                    _shiftOnce = false;
                    UpdateModifierVisuals();
                }
            }
            else
            {
                // Auto-capitalise at the start and after whitespace: with "ann" typed, space then
                // "l" gives "ann L".
                key = baseValue.Length == 0 || char.IsWhiteSpace(baseValue[^1])
                    ? key.ToUpperInvariant()
                    : key.ToLowerInvariant();
            }
        }

        SetText(baseValue + key);
    }

    private void SetText(string value)
    {
        if (_target is null)
        {
            return;
        }

        _target.Text       = value;
        // Caret goes to the end so every edit acts on the tail of the text.
        _target.CaretIndex = value.Length;
        // Push the value back into the bound view-model property now, so the dialog's draft
        // and the form agree on every keystroke (the box has no other definition of its value).
        _target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Never the raw value behind a masked box: an ID shows its length, not its digits.
        PreviewText.Text = KioskField.MaskedPreview(_target);
    }

    private void UpdateModifierVisuals()
    {
        // Shift lights only while caps is off, mirroring the rule in Append.
        PaintModifier(ShiftKey, _shiftOnce && !_capsLock);
        PaintModifier(CapsKey,  _capsLock);
        RefreshLetterLabels();
    }

    private void PaintModifier(Button? button, bool active)
    {
        if (button is null)
        {
            return;
        }

        button.Background = active ? ModActiveBrush : ModIdleBrush;
        button.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
        button.Foreground = active
            ? (TryFindResource("Brush.TealDeep") as Brush ?? Brushes.Teal)
            : (TryFindResource("Brush.Ink") as Brush ?? Brushes.Black);
    }

    private void RefreshLetterLabels()
    {
        if (LetterPad is null)
        {
            return;
        }

        // Labels follow the same modifiers Append uses, so the shown case matches the typed case.
        bool upper = _capsLock || _shiftOnce;
        foreach (Button button in FindLetterButtons(LetterPad))
        {
            if (button.Tag is string letter && letter.Length == 1 && char.IsLetter(letter[0]))
            {
                button.Content = upper ? letter.ToUpperInvariant() : letter.ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Walks the logical tree, because collapsed panels may have no visual children; non-letter
    /// buttons are also returned and filtered by the caller.
    /// </summary>
    private static IEnumerable<Button> FindLetterButtons(DependencyObject root)
    {
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is Button button)
            {
                yield return button;
            }
            else if (child is DependencyObject dependencyObject)
            {
                foreach (Button nested in FindLetterButtons(dependencyObject))
                {
                    yield return nested;
                }
            }
        }
    }

    // A secret box must never expose raw digits — the PIN never exposes any. Re-render the
    // preview when the box's Reveal flips mid-edit.
    private void AttachSecretWatch(TextBox box)
    {
        _revealDesc = DependencyPropertyDescriptor.FromProperty(KioskField.RevealProperty, typeof(TextBox));
        _revealDesc?.AddValueChanged(box, OnSecretChanged);
    }

    private void DetachSecretWatch()
    {
        // Does nothing when no box is shown, so it can be called on every ShowFor.
        if (_target is not null && _revealDesc is not null)
        {
            _revealDesc.RemoveValueChanged(_target, OnSecretChanged);
        }

        _revealDesc = null;
    }

    private void OnSecretChanged(object? sender, EventArgs e)
    {
        if (_target is not null)
        {
            PreviewText.Text = KioskField.MaskedPreview(_target);
        }
    }

    private static SolidColorBrush CreateBrush(string hex)
    {
        // Frozen brushes are shared by every pad instance, so they must never change.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
}
