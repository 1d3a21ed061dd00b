/*
 * Selectable item wrappers for promotion templates, discount kinds, discount amount chips and
 * client rows. Each one holds display data that is set once in its constructor, plus an IsSelected
 * flag that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonManagement.ViewModels;

public partial class PromoTemplateItem : ObservableObject
{
    public string Title { get; }
    public string Body { get; }
    public string Occasion { get; }

    /// <summary>
    /// The toolkit's source generator turns this field into an IsSelected property that raises
    /// PropertyChanged, so the class must stay partial.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public PromoTemplateItem(string title, string body, string occasion)
    {
        Title = title;
        Body = body;
        Occasion = occasion;
    }

    /// <summary>
    /// Anything that falls back to ToString for its text, such as a list with no item template,
    /// shows the title instead of the type name.
    /// </summary>
    public override string ToString()
    {
        return Title;
    }
}

public partial class DiscountKindItem : ObservableObject
{
    public string Key { get; }
    public string Title { get; }

    [ObservableProperty]
    private bool _isSelected;

    public DiscountKindItem(string key, string title)
    {
        Key = key;
        Title = title;
    }

    public override string ToString()
    {
        return Title;
    }
}

public partial class DiscountChipItem : ObservableObject
{
    public string Label { get; }
    /// <summary>
    /// The amount is stored as given and is not parsed here.
    /// </summary>
    public string Amount { get; }

    [ObservableProperty]
    private bool _isSelected;

    public DiscountChipItem(string label, string amount)
    {
        Label = label;
        Amount = amount;
    }

    public override string ToString()
    {
        return Label;
    }
}

public partial class ClientDirectoryRow : ObservableObject
{
    public Models.SalonClientProfile Profile { get; }

    /// <summary>
    /// Rows start out selected, unlike the other item types, whose flag defaults to false.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;

    public ClientDirectoryRow(Models.SalonClientProfile profile)
    {
        Profile = profile;
    }
}
