namespace SalonManagement.Services;
using System.Collections.Generic;
using SalonManagement.Services.Interfaces;

/// <summary>Central translation lookup with catalogs for English, Vietnamese and Spanish.</summary>
public partial class LanguageService : ILanguageService
{
    /// <summary>
    /// Starts as "en", so lookups use the English catalog until another language code is chosen.
    /// </summary>
    public string CurrentCode { get; private set; } = "en";

    /// <summary>
    /// Built once per process; keys are language codes, each mapping to that language's translation
    /// catalog.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Catalog = new()
    {
        ["en"] = En(),
        ["vi"] = Vi(),
        ["es"] = Es()
    };
}
