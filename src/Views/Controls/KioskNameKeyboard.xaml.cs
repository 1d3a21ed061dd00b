/*
 * An on-screen keyboard that types into whichever TextBox was last passed to ShowFor, writing each
 * keypress straight into that box's Text and pushing it through the box's binding. Letter case
 * comes from the Shift and Caps keys, or else from automatic capitalization at word starts. The
 * control finds an AppointmentViewModel on itself or an ancestor and listens to its property and
 * collection changes. It uses those to show or hide the suggestion list. Key handlers do nothing
 * until ShowFor has set a target, and HidePad clears it.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SalonManagement.Helpers;
using SalonManagement.ViewModels;

namespace SalonManagement.Views.Controls;

/// <summary>
/// Hard-coded kiosk name keyboard. Supports uppercase/lowercase, digits (text fields only),
/// and client name suggestions from the appointment view model.
/// </summary>
public partial class KioskNameKeyboard : UserControl
{
    /// <summary>
    /// Frozen brushes shared by every instance for the active and idle backgrounds of the Shift and
    /// Caps keys.
    /// </summary>
    private static readonly SolidColorBrush ModActiveBrush = CreateBrush("#D8F0EA");
    private static readonly SolidColorBrush ModIdleBrush = CreateBrush("#F7FAF9");

    /// <summary>
    /// The box receiving keystrokes; it is null while the pad is hidden, and every edit method then
    /// returns early.
    /// </summary>
    private TextBox? _target;
    /// <summary>
    /// Set by ShowFor so the first key replaces the existing, selected text instead of appending to
    /// it; any edit clears it.
    /// </summary>
    private bool _replaceNext;
    /// <summary>
    /// OnShift and OnCaps keep these two flags from both being true at once; shift lasts for a
    /// single letter.
    /// </summary>
    private bool _capsLock;
    private bool _shiftOnce;
    /// <summary>
    /// The view model and collection are kept so their handlers can later be removed from the same
    /// objects they were added to.
    /// </summary>
    private INotifyPropertyChanged? _boundVm;
    private INotifyCollectionChanged? _suggestionsNotify;

    public KioskNameKeyboard()
    {
        InitializeComponent();
        // Keys never take focus, so tapping them leaves keyboard focus in the target box.
        Focusable = false;
        IsTabStop = false;

        DataContextChanged += OnDataContextChanged;
        // Unsubscribing on unload stops the view model from keeping handlers that point at this
        // control.
        Unloaded += (_, __) => DetachSuggestionSource();
        Loaded += (_, __) => UpdateModifierVisuals();
    }

    /// <summary>True when the field should use the full text pad (name, custom text, digits, caps).</summary>
    public static bool Supports(TextBox box)
    {
        // Only the tags "name" and "text" qualify; a missing or non-string tag returns false.
        var tag = box.Tag as string;
        return tag is "name" or "text";
    }

    public bool Contains(DependencyObject element)
    {
        // Walks logical parents upward, so an element nested anywhere inside this control counts
        // as contained.
        DependencyObject? current = element;
        while (current != null)
        {
            if (ReferenceEquals(current, this)) return true;
            current = current is FrameworkElement fe ? fe.Parent : null;
        }
        return false;
    }

    public void ShowFor(TextBox box)
    {
        // Drops the previous box's handler so the preview only follows the current box.
        if (_target != null)
            _target.TextChanged -= OnTargetTextChanged;

        _target = box;
        _replaceNext = true;
        _capsLock = false;
        _shiftOnce = false;
        UpdateModifierVisuals();

        if (DigitRow != null)
        {
            var tag = box.Tag as string;
            // The digit row appears only for "text" fields; "name" fields get letters only.
            DigitRow.Visibility = tag == "text" ? Visibility.Visible : Visibility.Collapsed;
        }

        PromptText.Text = KioskField.ResolvePrompt(box);
        PreviewText.Text = box.Text;
        Visibility = Visibility.Visible;

        box.TextChanged += OnTargetTextChanged;
        // Selecting all shows the user which text the first key will replace.
        box.SelectAll();
        box.BringIntoView();

        AttachSuggestionSource();
        RefreshSuggestionsUi();
    }

    public void HidePad()
    {
        if (_target != null)
            _target.TextChanged -= OnTargetTextChanged;

        // The handler is removed even when the pad is already hidden; the reset below runs only if
        // it was visible.
        if (Visibility != Visibility.Visible) return;

        Visibility = Visibility.Collapsed;
        _target = null;
        _capsLock = false;
        _shiftOnce = false;
        UpdateModifierVisuals();
        SuggestionList.Visibility = Visibility.Collapsed;
    }

    private void OnLetter(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string letter)
            Append(letter);
    }

    private void OnSpace(object sender, RoutedEventArgs e) => Append(" ");

    private void OnShift(object sender, RoutedEventArgs e)
    {
        // Turning shift on cancels caps lock, and turning it off leaves caps lock unchanged.
        _shiftOnce = !_shiftOnce;
        if (_shiftOnce) _capsLock = false;
        UpdateModifierVisuals();
    }

    private void OnCaps(object sender, RoutedEventArgs e)
    {
        _capsLock = !_capsLock;
        if (_capsLock) _shiftOnce = false;
        UpdateModifierVisuals();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        _replaceNext = false;
        SetText(string.Empty);
    }

    private void OnBackspace(object sender, RoutedEventArgs e)
    {
        if (_target == null) return;
        _replaceNext = false;
        var text = _target.Text ?? string.Empty;
        if (text.Length == 0) return;
        // Drops the last character; an empty box is left as is.
        SetText(text[..^1]);
    }

    private void OnDone(object sender, RoutedEventArgs e)
    {
        // Focus is cleared before hiding, so the target box loses focus as the pad closes.
        Keyboard.ClearFocus();
        HidePad();
    }

    private void OnSuggestionClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe ||
            fe.Tag is not ClientNameSuggestion suggestion)
            return;

        var vm = DataContext as AppointmentViewModel;
        // The view model's command is preferred; when it is missing or refuses, the name is
        // written into the box directly.
        if (vm != null && vm.SelectNameSuggestionCommand.CanExecute(suggestion))
        {
            vm.SelectNameSuggestionCommand.Execute(suggestion);
        }
        else
        {
            _replaceNext = false;
            SetText(suggestion.Name);
        }

        // The preview shows the chosen name even on the command path, where the box text may
        // change later.
        PreviewText.Text = suggestion.Name;
        RefreshSuggestionsUi();
    }

    private void Append(string key)
    {
        if (_target == null) return;
        // For example, right after ShowFor on "Ann", pressing "b" starts from empty text, so the
        // result is "B" and not "Annb".
        var text = _replaceNext ? string.Empty : (_target.Text ?? string.Empty);
        _replaceNext = false;

        if (key.Length == 1 && char.IsLetter(key[0]))
        {
            if (_capsLock || _shiftOnce)
            {
                key = key.ToUpperInvariant();
                // A one-shot shift is used up by this letter, while caps lock stays on.
                if (_shiftOnce && !_capsLock)
                {
                    _shiftOnce = false;
                    UpdateModifierVisuals();
                }
            }
            else
            {
                // With no modifier, for example, text "o'" followed by "b" gives "o'B", and "ann "
                // followed by "m" gives "ann M".
                key = ShouldCapitalize(text) ? key.ToUpperInvariant() : key.ToLowerInvariant();
            }
        }

        SetText(text + key);
    }

    /// <summary>
    /// True for empty text, or when the last character is whitespace, an apostrophe or a hyphen.
    /// </summary>
    private static bool ShouldCapitalize(string text) =>
        text.Length == 0 ||
        char.IsWhiteSpace(text[^1]) ||
        text[^1] is '\'' or '-';

    private void SetText(string value)
    {
        if (_target == null) return;
        _target.Text = value;
        _target.CaretIndex = value.Length;
        // Pushes the value to the source now, because a TextBox Text binding by default waits for
        // focus to be lost.
        _target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        PreviewText.Text = value;
        // Background priority lets the view model react to the new text before the list's
        // visibility is checked again.
        Dispatcher.BeginInvoke(RefreshSuggestionsUi,
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void UpdateModifierVisuals()
    {
        // Shift looks active only when caps lock is off, matching the case Append will use.
        PaintModifier(ShiftKey, _shiftOnce && !_capsLock);
        PaintModifier(CapsKey, _capsLock);
        RefreshLetterLabels();
    }

    private void PaintModifier(Button? button, bool active)
    {
        if (button == null) return;
        button.Background = active ? ModActiveBrush : ModIdleBrush;
        button.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
        // Theme brushes are used when found, with fixed colours as a fallback.
        button.Foreground = active
            ? (TryFindResource("Brush.TealDeep") as Brush ?? Brushes.Teal)
            : (TryFindResource("Brush.Ink") as Brush ?? Brushes.Black);
    }

    private void RefreshLetterLabels()
    {
        if (LetterPad == null) return;
        bool upper = _capsLock || _shiftOnce;
        foreach (var btn in FindLetterButtons(LetterPad))
        {
            // Skips every button whose tag is not a single letter, so Space, Shift and similar
            // keys keep their labels.
            if (btn.Tag is not string letter || letter.Length != 1 || !char.IsLetter(letter[0]))
                continue;
            btn.Content = upper ? letter.ToUpperInvariant() : letter.ToLowerInvariant();
        }
    }

    private static System.Collections.Generic.IEnumerable<Button> FindLetterButtons(DependencyObject root)
    {
        // Recurses through the logical tree and yields every Button at any depth below the root.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is Button b) yield return b;
            else if (child is DependencyObject d)
                foreach (var nested in FindLetterButtons(d))
                    yield return nested;
        }
    }

    private void OnTargetTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_target == null) return;
        PreviewText.Text = _target.Text;
        Dispatcher.BeginInvoke(RefreshSuggestionsUi,
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        => AttachSuggestionSource();

    private void AttachSuggestionSource()
    {
        // Detaching first means repeated calls never leave duplicate handlers.
        DetachSuggestionSource();

        var vm = DataContext as AppointmentViewModel
            ?? FindParentDataContext<AppointmentViewModel>();
        if (vm == null) return;

        // Adopt the ancestor's view model as this control's DataContext.
        if (!ReferenceEquals(DataContext, vm))
            DataContext = vm;

        _boundVm = vm;
        vm.PropertyChanged += OnVmPropertyChanged;

        // Only a collection that reports its own changes gets a handler; any other collection is
        // only read at refresh time.
        if (vm.NameSuggestions is INotifyCollectionChanged notify)
        {
            _suggestionsNotify = notify;
            _suggestionsNotify.CollectionChanged += OnSuggestionsCollectionChanged;
        }

        SuggestionList.ItemsSource = vm.NameSuggestions;
        RefreshSuggestionsUi();
    }

    private void DetachSuggestionSource()
    {
        if (_boundVm != null)
            _boundVm.PropertyChanged -= OnVmPropertyChanged;
        if (_suggestionsNotify != null)
            _suggestionsNotify.CollectionChanged -= OnSuggestionsCollectionChanged;

        _boundVm = null;
        _suggestionsNotify = null;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppointmentViewModel.NameSuggestions))
        {
            // A replaced collection moves the subscription from the old instance to the new one.
            if (_suggestionsNotify != null)
                _suggestionsNotify.CollectionChanged -= OnSuggestionsCollectionChanged;

            if (sender is AppointmentViewModel vm)
            {
                SuggestionList.ItemsSource = vm.NameSuggestions;
                if (vm.NameSuggestions is INotifyCollectionChanged notify)
                {
                    _suggestionsNotify = notify;
                    _suggestionsNotify.CollectionChanged += OnSuggestionsCollectionChanged;
                }
            }

            RefreshSuggestionsUi();
            return;
        }

        // Other relevant properties only need the list's visibility checked again.
        if (e.PropertyName is nameof(AppointmentViewModel.HasNameSuggestions)
                          or nameof(AppointmentViewModel.CustomerName))
        {
            RefreshSuggestionsUi();
        }
    }

    private void OnSuggestionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RefreshSuggestionsUi();

    private void RefreshSuggestionsUi()
    {
        // The list is shown when its source holds items or when the view model reports that
        // suggestions exist.
        bool anyItems = SuggestionList.ItemsSource is ICollection col && col.Count > 0;
        bool show = anyItems ||
                    (DataContext is AppointmentViewModel vm && vm.HasNameSuggestions);
        SuggestionList.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private T? FindParentDataContext<T>() where T : class
    {
        DependencyObject? current = this;
        while (current != null)
        {
            if (current is FrameworkElement fe && fe.DataContext is T ctx)
                return ctx;
            // Uses the visual parent, and falls back to the logical parent where there is none,
            // for example inside popups.
            current = VisualTreeHelper.GetParent(current)
                      ?? (current as FrameworkElement)?.Parent;
        }
        return null;
    }

    private static SolidColorBrush CreateBrush(string hex)
    {
        // Parses the hex colour, and freezes the brush so one instance can be shared across all
        // controls.
        var color = (Color)ColorConverter.ConvertFromString(hex);
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
