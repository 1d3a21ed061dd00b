namespace SalonManagement.ViewModels;

/// <summary>
/// Представление карточки категории услуг.
/// </summary>
public sealed record ServiceCategoryCard(string Name, string Icon);
