using SalonManagement.Services;

namespace SalonManagement.Tests;

// SetLanguage publishes its table through WPF's Application (ApplyResources), which cannot load on
// Linux; the codes it switches to and the fallback of T run here.
public class LanguageServiceTests
{
    [Fact]
    public void Codes_normalize_to_the_three_tables_and_unknown_keys_fall_back()
    {
        Assert.Equal("vi", LanguageService.Normalize("VN"));
        Assert.Equal("es", LanguageService.Normalize(" Spanish "));
        Assert.Equal("en", LanguageService.Normalize("fr"));

        var loc = new LanguageService();
        Assert.Equal("Staff Login", loc.T("StaffLogin"));
        Assert.Equal("NoSuchKey", loc.T("NoSuchKey"));
    }
}
