/*
 * Backs the page where owners and managers edit the service catalog: services, their categories
 * and the upsell extras of each service. Opening or refreshing pulls cloud catalog changes first
 * and then loads everything through LoadAsync. Each editing command checks IsOwnerOrManager,
 * changes rows through the shared context inside the gate, reloads the bound collections,
 * reselects the edited row by Id where it still exists, and then publishes the catalog to the
 * cloud. The selection change hooks copy the chosen row into the Edit string fields, and
 * SaveSelectedAsync parses those fields back, so the selections and edit fields are the state the
 * commands share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SalonManagement.Models;
using SalonManagement.Services;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels
{
    public partial class ServicesViewModel : ViewModelBase
    {
        private readonly IServiceRepository _services;
        /// <summary>
        /// Shared context; every direct use of it in this class runs inside WithDbAsync, so its
        /// work goes through the gate.
        /// </summary>
        private readonly SalonDbContext _db;
        private readonly SalonDbGate _dbGate;
        private readonly ICatalogSyncService _catalog;
        private readonly ILanguageService _lang;
        private readonly IAuthService _auth;

        public ObservableCollection<Service> Services { get; } = new();
        public ObservableCollection<ServiceCategory> Categories { get; } = new();
        public ObservableCollection<ServiceUpsell> ServiceUpsells { get; } = new();

        [ObservableProperty]
        private Service? _selectedService;

        [ObservableProperty]
        private ServiceCategory? _selectedCategory;

        [ObservableProperty]
        private ServiceUpsell? _selectedServiceUpsell;

        /// <summary>
        /// Must hold one of the two strings set by ShowServices and ShowCategories, because
        /// IsServicesTab and IsCategoriesTab compare against those exact values.
        /// </summary>
        [ObservableProperty]
        private string _activeTab = "Services";

        [ObservableProperty]
        private ServiceCategory? _editCategory;

        /// <summary>
        /// Used by both editors: it holds the service name on the Services tab and the category
        /// name on the Categories tab.
        /// </summary>
        [ObservableProperty]
        private string _editName = string.Empty;

        [ObservableProperty]
        private string _editDescription = string.Empty;

        /// <summary>
        /// Kept as text so the user can type anything; SaveSelectedAsync parses it and keeps the
        /// stored value when parsing fails. These defaults match the reset in LoadAsync.
        /// </summary>
        [ObservableProperty]
        private string _editPrice = "0";

        [ObservableProperty]
        private string _editDuration = "45";

        [ObservableProperty]
        private string _editTurnCredit = "1";

        [ObservableProperty]
        private string _editUpsellName = string.Empty;

        [ObservableProperty]
        private string _editUpsellDescription = string.Empty;

        [ObservableProperty]
        private string _editUpsellPrice = "10";

        [ObservableProperty]
        private string _editUpsellMinutes = "10";

        public bool IsServicesTab => ActiveTab == "Services";
        public bool IsCategoriesTab => ActiveTab == "Categories";
        /// <summary>
        /// Depends on the tab as well as the selections, so OnActiveTabChanged raises it along with
        /// the two tab flags.
        /// </summary>
        public bool HasSelection => IsServicesTab ? SelectedService != null : SelectedCategory != null;
        public bool HasServiceUpsell => SelectedServiceUpsell != null;

        public ServicesViewModel(
            IServiceRepository services,
            SalonDbContext db,
            SalonDbGate dbGate,
            ICatalogSyncService catalog,
            ILanguageService lang,
            IAuthService auth)
        {
            _services = services;
            _db = db;
            _dbGate = dbGate;
            _catalog = catalog;
            _lang = lang;
            _auth = auth;
            // A constructor can't await, so the first sync and load start here without being
            // awaited and the collections fill in when they finish.
            _ = RefreshAsync();
        }

        /// <summary>
        /// Routes database work through the gate so that work on the shared context passes through
        /// a single entry point.
        /// </summary>
        private Task WithDbAsync(Func<Task> work)
        {
            return _dbGate.RunAsync(work);
        }

        [RelayCommand]
        private void ShowServices()
        {
            ActiveTab = "Services";
        }

        [RelayCommand]
        private void ShowCategories()
        {
            ActiveTab = "Categories";
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Opening or refreshing the page first takes in catalog changes made in the cloud.
            await _catalog.SyncFromCloudAsync();
            await LoadAsync();
        }

        /// <summary>
        /// Rebuilds Categories and Services from the database and resets every selection and editor
        /// field, so callers that want to keep a selection must save its Id before calling.
        /// </summary>
        private async Task LoadAsync()
        {
            // Callers without owner or manager rights only get a status message; the collections
            // keep whatever they held.
            if (!_auth.IsOwnerOrManager)
            {
                StatusMessage = _lang.T("SvcOwnerOnly");
                return;
            }

            // These locals are filled inside the gated lambda and read after it completes.
            var cats = new List<ServiceCategory>();
            var list = new List<Service>();

            await WithDbAsync(async () =>
            {
                // Categories are seeded before they are queried, so a database that only has
                // services still shows a category list.
                await EnsureCategoriesFromServicesAsync().ConfigureAwait(false);

                cats = await _db.ServiceCategories.AsNoTracking()
                    .OrderBy(c => c.SortOrder)
                    .ThenBy(c => c.Name)
                    .ToListAsync()
                    .ConfigureAwait(false);

                var data = await _services.GetAllAsync().ConfigureAwait(false);
                list = data.ToList();
            }).ConfigureAwait(true);

            Categories.Clear();
            foreach (var c in cats)
                Categories.Add(c);

            Services.Clear();
            foreach (var s in list.OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
                Services.Add(s);

            SelectedService = null;
            SelectedCategory = null;
            SelectedServiceUpsell = null;
            EditName = string.Empty;
            EditDescription = string.Empty;
            EditPrice = "0";
            EditDuration = "45";
            EditTurnCredit = "1";
            EditCategory = Categories.FirstOrDefault();
        }

        /// <summary>
        /// Replaces the upsell list with the extras of one service, ordered by SortOrder and then
        /// Name. If keepId is given, that upsell is reselected when it is still in the list;
        /// otherwise the selection is cleared.
        /// </summary>
        private async Task LoadServiceUpsellsAsync(int serviceId, int? keepId = null)
        {
            var extras = new List<ServiceUpsell>();
            await WithDbAsync(async () =>
            {
                extras = await _db.ServiceUpsells.AsNoTracking()
                    .Where(u => u.ServiceId == serviceId)
                    .OrderBy(u => u.SortOrder)
                    .ThenBy(u => u.Name)
                    .ToListAsync()
                    .ConfigureAwait(false);
            }).ConfigureAwait(true);

            ServiceUpsells.Clear();
            foreach (var u in extras)
                ServiceUpsells.Add(u);

            SelectedServiceUpsell = keepId is { } id
                ? ServiceUpsells.FirstOrDefault(u => u.Id == id)
                : null;
        }

        /// <summary>
        /// Runs only when the category table is empty and builds it from the distinct category
        /// texts stored on services. For example, " Nails", "nails", "Hair" and null become "Nails"
        /// and "Hair" (trimmed, blanks dropped, case-insensitive duplicates removed), which are
        /// sorted to Hair with SortOrder 1 and Nails with 2.
        /// </summary>
        private async Task EnsureCategoriesFromServicesAsync()
        {
            if (await _db.ServiceCategories.AnyAsync().ConfigureAwait(true))
                return;

            var names = (await _db.Services.AsNoTracking().Select(s => s.Category).ToListAsync().ConfigureAwait(true))
                .Select(n => (n ?? string.Empty).Trim())
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n)
                .ToList();

            var order = 1;
            foreach (var name in names)
            {
                _db.ServiceCategories.Add(new ServiceCategory
                {
                    Name = name,
                    SortOrder = order++,
                    IsActive = true
                });
            }

            // Saves only when at least one category was added.
            if (names.Count > 0)
                await _db.SaveChangesAsync().ConfigureAwait(true);
        }

        [RelayCommand]
        private async Task AddNewAsync()
        {
            if (!_auth.IsOwnerOrManager) return;

            if (IsCategoriesTab)
            {
                // The new category goes after the current ones: with 3 categories loaded its
                // SortOrder is 4.
                var cat = new ServiceCategory
                {
                    Name = _lang.T("SvcNewCategory"),
                    SortOrder = Categories.Count + 1,
                    IsActive = true
                };
                await WithDbAsync(async () =>
                {
                    _db.ServiceCategories.Add(cat);
                    await _db.SaveChangesAsync().ConfigureAwait(true);
                }).ConfigureAwait(true);
                await LoadAsync().ConfigureAwait(true);
                SelectedCategory = Categories.FirstOrDefault(c => c.Id == cat.Id);
                StatusMessage = _lang.T("CatAdded");
                await PublishAsync().ConfigureAwait(true);
                return;
            }

            // A new service takes the first active category, else the first category, else the
            // text "General" when there are no categories at all.
            var firstActive = Categories.FirstOrDefault(c => c.IsActive)?.Name
                ?? Categories.FirstOrDefault()?.Name
                ?? "General";

            var svc = new Service
            {
                Name = _lang.T("SvcNewService"),
                Category = firstActive,
                Price = 40m,
                DurationMinutes = 45,
                TurnCredit = 1m,
                Description = string.Empty,
                IsActive = true,
                SortOrder = Services.Count + 1,
                RequiredSkillLevel = 1
            };

            await _services.AddAsync(svc).ConfigureAwait(true);
            // After the reload the new service is looked up by its Id so the editor opens on it.
            await LoadAsync().ConfigureAwait(true);
            SelectedService = Services.FirstOrDefault(s => s.Id == svc.Id);
            StatusMessage = _lang.T("SvcAdded");
            await PublishAsync().ConfigureAwait(true);
        }

        [RelayCommand]
        private async Task AddServiceUpsellAsync()
        {
            if (!_auth.IsOwnerOrManager || SelectedService == null) return;

            // The extra copies the selected service's Id and category text and gets the next sort
            // position in the current upsell list.
            var extra = new ServiceUpsell
            {
                Name = _lang.T("SvcNewUpsell"),
                ServiceId = SelectedService.Id,
                Category = SelectedService.Category,
                Price = 10m,
                ExtraMinutes = 10,
                Description = string.Empty,
                IsActive = true,
                SortOrder = ServiceUpsells.Count + 1
            };

            await WithDbAsync(async () =>
            {
                _db.ServiceUpsells.Add(extra);
                await _db.SaveChangesAsync().ConfigureAwait(true);
            }).ConfigureAwait(true);
            // Reloads only this service's extras and selects the one just added.
            await LoadServiceUpsellsAsync(SelectedService.Id, extra.Id).ConfigureAwait(true);
            StatusMessage = _lang.T("UpsellAdded");
            await PublishAsync().ConfigureAwait(true);
        }

        [RelayCommand]
        private async Task SaveSelectedAsync()
        {
            if (!_auth.IsOwnerOrManager) return;

            // On the Categories tab only the name is saved, and renaming also moves services that
            // carry the old category text to the new name.
            if (IsCategoriesTab)
            {
                if (SelectedCategory == null) return;

                var name = EditName.Trim();
                if (name.Length == 0)
                {
                    StatusMessage = _lang.T("SvcNameRequired");
                    return;
                }

                ServiceCategory? tracked = null;
                await WithDbAsync(async () =>
                {
                    tracked = await _db.ServiceCategories.FirstOrDefaultAsync(c => c.Id == SelectedCategory.Id).ConfigureAwait(true);
                    if (tracked == null) return;

                    var oldName = tracked.Name;
                    tracked.Name = name;
                    await _db.SaveChangesAsync().ConfigureAwait(true);

                    // Services are rewritten only when the name changed beyond case, so going from
                    // "hair" to "Hair" leaves the services' category text as it was.
                    if (!string.Equals(oldName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        var affected = await _db.Services.Where(s => s.Category == oldName).ToListAsync().ConfigureAwait(true);
                        foreach (var s in affected)
                            s.Category = name;
                        if (affected.Count > 0)
                            await _db.SaveChangesAsync().ConfigureAwait(true);
                    }
                }).ConfigureAwait(true);
                // If the category no longer exists in the database, nothing is reloaded or
                // published.
                if (tracked == null) return;

                var keepId = tracked.Id;
                await LoadAsync().ConfigureAwait(true);
                SelectedCategory = Categories.FirstOrDefault(c => c.Id == keepId);
                StatusMessage = _lang.T("SvcSaved");
                await PublishAsync().ConfigureAwait(true);
                return;
            }

            if (SelectedService == null) return;

            // Each field that fails to parse or is out of range keeps the service's current value:
            // "abc" or -5 for the price keeps the old price, and a duration or turn credit of 0
            // keeps the old one. Price may be 0.
            if (!decimal.TryParse(EditPrice, out var price) || price < 0)
                price = SelectedService.Price;
            if (!int.TryParse(EditDuration, out var dur) || dur <= 0)
                dur = SelectedService.DurationMinutes;
            if (!decimal.TryParse(EditTurnCredit, out var credit) || credit <= 0)
                credit = SelectedService.TurnCredit;
            credit = TurnCredits.Normalize(credit);

            var svcName = EditName.Trim();
            if (svcName.Length == 0)
            {
                StatusMessage = _lang.T("SvcNameRequired");
                return;
            }

            SelectedService.Name = svcName;
            // A blank description is stored as null rather than as an empty string.
            SelectedService.Description = string.IsNullOrWhiteSpace(EditDescription) ? null : EditDescription.Trim();
            SelectedService.Price = price;
            SelectedService.DurationMinutes = dur;
            SelectedService.TurnCredit = credit;
            // A null EditCategory keeps the service's current category.
            SelectedService.Category = EditCategory?.Name ?? SelectedService.Category;

            await _services.UpdateAsync(SelectedService).ConfigureAwait(true);

            // The selected upsell is saved together with its service and is always re-linked to
            // the service's current Id and category text.
            if (SelectedServiceUpsell != null)
            {
                var upName = EditUpsellName.Trim();
                if (upName.Length == 0)
                {
                    StatusMessage = _lang.T("SvcNameRequired");
                    return;
                }

                if (!decimal.TryParse(EditUpsellPrice, out var upPrice) || upPrice < 0)
                    upPrice = SelectedServiceUpsell.Price;
                // Zero extra minutes is allowed here, unlike the service duration.
                if (!int.TryParse(EditUpsellMinutes, out var extraMins) || extraMins < 0)
                    extraMins = SelectedServiceUpsell.ExtraMinutes;

                await WithDbAsync(async () =>
                {
                    var tracked = await _db.ServiceUpsells.FirstOrDefaultAsync(u => u.Id == SelectedServiceUpsell.Id).ConfigureAwait(true);
                    if (tracked != null)
                    {
                        tracked.Name = upName;
                        tracked.Description = string.IsNullOrWhiteSpace(EditUpsellDescription) ? null : EditUpsellDescription.Trim();
                        tracked.Price = upPrice;
                        tracked.ExtraMinutes = extraMins;
                        tracked.Category = SelectedService.Category;
                        tracked.ServiceId = SelectedService.Id;
                        await _db.SaveChangesAsync().ConfigureAwait(true);
                    }
                }).ConfigureAwait(true);
            }

            // The Ids are read before LoadAsync, which clears both selections. Setting
            // SelectedService again loads its upsells without a selection, so the explicit load
            // below is what restores the selected upsell.
            var svcId = SelectedService.Id;
            var upId = SelectedServiceUpsell?.Id;
            await LoadAsync().ConfigureAwait(true);
            SelectedService = Services.FirstOrDefault(s => s.Id == svcId);
            if (upId is { } keepUp)
                await LoadServiceUpsellsAsync(svcId, keepUp).ConfigureAwait(true);
            StatusMessage = _lang.T("SvcSaved");
            await PublishAsync().ConfigureAwait(true);
        }

        [RelayCommand]
        private async Task ToggleActiveAsync()
        {
            if (!_auth.IsOwnerOrManager) return;

            // On the Categories tab the active flag is flipped on the tracked row from the
            // database; on the Services tab it is flipped on the loaded object and saved through
            // the repository.
            if (IsCategoriesTab)
            {
                if (SelectedCategory == null) return;

                ServiceCategory? tracked = null;
                await WithDbAsync(async () =>
                {
                    tracked = await _db.ServiceCategories.FirstOrDefaultAsync(c => c.Id == SelectedCategory.Id).ConfigureAwait(true);
                    if (tracked == null) return;

                    tracked.IsActive = !tracked.IsActive;
                    await _db.SaveChangesAsync().ConfigureAwait(true);
                }).ConfigureAwait(true);
                if (tracked == null) return;

                var keepId = tracked.Id;
                await LoadAsync().ConfigureAwait(true);
                SelectedCategory = Categories.FirstOrDefault(c => c.Id == keepId);
                await PublishAsync().ConfigureAwait(true);
                return;
            }

            if (SelectedService == null) return;

            SelectedService.IsActive = !SelectedService.IsActive;
            await _services.UpdateAsync(SelectedService).ConfigureAwait(true);

            var svcId = SelectedService.Id;
            await LoadAsync().ConfigureAwait(true);
            SelectedService = Services.FirstOrDefault(s => s.Id == svcId);
            await PublishAsync().ConfigureAwait(true);
        }

        [RelayCommand]
        private async Task ToggleServiceUpsellAsync()
        {
            if (!_auth.IsOwnerOrManager || SelectedService == null || SelectedServiceUpsell == null)
                return;

            // Flips the upsell's active flag in the database and reloads the list with the same
            // upsell selected.
            ServiceUpsell? trackedUp = null;
            await WithDbAsync(async () =>
            {
                trackedUp = await _db.ServiceUpsells.FirstOrDefaultAsync(u => u.Id == SelectedServiceUpsell.Id).ConfigureAwait(true);
                if (trackedUp == null) return;

                trackedUp.IsActive = !trackedUp.IsActive;
                await _db.SaveChangesAsync().ConfigureAwait(true);
            }).ConfigureAwait(true);
            if (trackedUp == null) return;
            await LoadServiceUpsellsAsync(SelectedService.Id, trackedUp.Id).ConfigureAwait(true);
            await PublishAsync().ConfigureAwait(true);
        }

        [RelayCommand]
        private async Task DeleteSelectedAsync()
        {
            if (!_auth.IsOwnerOrManager) return;

            // A category whose name is still used as the category text of any service is only
            // deactivated; an unused one is removed. In both cases the status text is set inside
            // the gated work.
            if (IsCategoriesTab)
            {
                if (SelectedCategory == null) return;

                var name = SelectedCategory.Name;
                ServiceCategory? cat = null;
                await WithDbAsync(async () =>
                {
                    var inUse = await _db.Services.AnyAsync(s => s.Category == name).ConfigureAwait(true);

                    cat = await _db.ServiceCategories.FirstOrDefaultAsync(c => c.Id == SelectedCategory.Id).ConfigureAwait(true);
                    if (cat == null) return;

                    if (inUse)
                    {
                        cat.IsActive = false;
                        await _db.SaveChangesAsync().ConfigureAwait(true);
                        StatusMessage = _lang.T("CatDeactivated");
                    }
                    else
                    {
                        _db.ServiceCategories.Remove(cat);
                        await _db.SaveChangesAsync().ConfigureAwait(true);
                        StatusMessage = _lang.T("SvcDeleted");
                    }
                }).ConfigureAwait(true);
                if (cat == null) return;

                await LoadAsync().ConfigureAwait(true);
                await PublishAsync().ConfigureAwait(true);
                return;
            }

            if (SelectedService == null) return;

            var id = SelectedService.Id;
            await WithDbAsync(async () =>
            {
                // The checks stop at the first table that references the service, so a service
                // with turns never queries the appointment tables.
                var linked = await _db.Turns.AnyAsync(t => t.ServiceId == id).ConfigureAwait(true)
                    || await _db.Appointments.AnyAsync(a => a.ServiceId == id).ConfigureAwait(true)
                    || await _db.AppointmentLines.AnyAsync(a => a.ServiceId == id).ConfigureAwait(true)
                    || await _db.TurnHistories.AnyAsync(t => t.ServiceId == id).ConfigureAwait(true);

                // A referenced service is only deactivated. An unreferenced one has its upsells
                // staged for removal on the shared context before the service itself is deleted.
                if (linked)
                {
                    SelectedService.IsActive = false;
                    await _services.UpdateAsync(SelectedService).ConfigureAwait(true);
                    StatusMessage = _lang.T("SvcDeactivated");
                }
                else
                {
                    var extras = await _db.ServiceUpsells.Where(u => u.ServiceId == id).ToListAsync().ConfigureAwait(true);
                    if (extras.Count > 0)
                        _db.ServiceUpsells.RemoveRange(extras);
                    await _services.DeleteAsync(SelectedService).ConfigureAwait(true);
                    StatusMessage = _lang.T("SvcDeleted");
                }
            }).ConfigureAwait(true);

            await LoadAsync().ConfigureAwait(true);
            await PublishAsync().ConfigureAwait(true);
        }

        [RelayCommand]
        private async Task DeleteServiceUpsellAsync()
        {
            if (!_auth.IsOwnerOrManager || SelectedService == null || SelectedServiceUpsell == null)
                return;

            ServiceUpsell? trackedUp = null;
            await WithDbAsync(async () =>
            {
                trackedUp = await _db.ServiceUpsells.FirstOrDefaultAsync(u => u.Id == SelectedServiceUpsell.Id).ConfigureAwait(true);
                if (trackedUp == null) return;

                _db.ServiceUpsells.Remove(trackedUp);
                await _db.SaveChangesAsync().ConfigureAwait(true);
            }).ConfigureAwait(true);
            if (trackedUp == null) return;
            StatusMessage = _lang.T("SvcDeleted");
            // No keepId is passed, so the upsell selection is cleared after the delete.
            await LoadServiceUpsellsAsync(SelectedService.Id).ConfigureAwait(true);
            await PublishAsync().ConfigureAwait(true);
        }

        [RelayCommand]
        private async Task MoveUpAsync() => await MoveAsync(-1).ConfigureAwait(true);

        [RelayCommand]
        private async Task MoveDownAsync() => await MoveAsync(1).ConfigureAwait(true);

        /// <summary>
        /// Swaps the SortOrder of the selected row with its neighbour in display order; delta is -1
        /// for up and +1 for down. For A(1), B(2), C(3) with B selected and delta -1, A gets 2 and
        /// B gets 1. Moving past either end returns without a change.
        /// </summary>
        private async Task MoveAsync(int delta)
        {
            if (!_auth.IsOwnerOrManager) return;

            if (IsCategoriesTab)
            {
                if (SelectedCategory == null) return;

                var list = Categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
                var idx = list.FindIndex(c => c.Id == SelectedCategory.Id);
                var swap = idx + delta;
                if (idx < 0 || swap < 0 || swap >= list.Count) return;

                ServiceCategory a = null!;
                await WithDbAsync(async () =>
                {
                    // Both rows are read again from the database so that the swap is saved on
                    // tracked entities rather than on the no-tracking copies in Categories.
                    a = await _db.ServiceCategories.FirstAsync(c => c.Id == list[idx].Id).ConfigureAwait(true);
                    var b = await _db.ServiceCategories.FirstAsync(c => c.Id == list[swap].Id).ConfigureAwait(true);

                    var sortA = a.SortOrder;
                    a.SortOrder = b.SortOrder;
                    b.SortOrder = sortA;
                    await _db.SaveChangesAsync().ConfigureAwait(true);
                }).ConfigureAwait(true);

                var keepId = a.Id;
                await LoadAsync().ConfigureAwait(true);
                SelectedCategory = Categories.FirstOrDefault(c => c.Id == keepId);
                await PublishAsync().ConfigureAwait(true);
                return;
            }

            if (SelectedService == null) return;

            var ordered = Services.OrderBy(s => s.SortOrder).ThenBy(s => s.Name).ToList();
            var index = ordered.FindIndex(s => s.Id == SelectedService.Id);
            var newIndex = index + delta;
            if (index < 0 || newIndex < 0 || newIndex >= ordered.Count) return;

            // Unlike categories, services are swapped on the loaded objects and each one is saved
            // through the repository.
            var first = ordered[index];
            var second = ordered[newIndex];
            var tmp = first.SortOrder;
            first.SortOrder = second.SortOrder;
            second.SortOrder = tmp;

            await _services.UpdateAsync(first).ConfigureAwait(true);
            await _services.UpdateAsync(second).ConfigureAwait(true);

            // first is the selected service, so the selection follows it to its new position.
            var keepSvc = first.Id;
            await LoadAsync().ConfigureAwait(true);
            SelectedService = Services.FirstOrDefault(s => s.Id == keepSvc);
            await PublishAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// A failed publish is reported only when StatusMessage is empty or whitespace, so a
        /// message set earlier by the command stays visible.
        /// </summary>
        private async Task PublishAsync()
        {
            var ok = await _catalog.PublishToCloudAsync().ConfigureAwait(true);
            if (!ok && string.IsNullOrWhiteSpace(StatusMessage))
                StatusMessage = _lang.T("SvcPublishFailed");
        }

        partial void OnActiveTabChanged(string value)
        {
            OnPropertyChanged(nameof(IsServicesTab));
            OnPropertyChanged(nameof(IsCategoriesTab));
            OnPropertyChanged(nameof(HasSelection));
            // Switching tabs clears the last status so a message from one tab doesn't show on the
            // other.
            StatusMessage = string.Empty;
        }

        /// <summary>
        /// Fills the service editor from the chosen service and starts loading its upsells without
        /// awaiting them. Clearing the selection also clears the upsell list and its selection.
        /// </summary>
        partial void OnSelectedServiceChanged(Service? value)
        {
            OnPropertyChanged(nameof(HasSelection));
            if (value == null)
            {
                ServiceUpsells.Clear();
                SelectedServiceUpsell = null;
                return;
            }

            EditName = value.Name;
            EditDescription = value.Description ?? string.Empty;
            // The "0.##" format drops trailing zeros: 40.00 shows as "40" and 12.50 as "12.5".
            EditPrice = value.Price.ToString("0.##");
            EditDuration = value.DurationMinutes.ToString();
            EditTurnCredit = TurnCredits.FromService(value).ToString("0.##");
            // Names are compared trimmed, as the categories seeded from services are.
            EditCategory = Categories.FirstOrDefault(c =>
                string.Equals(c.Name.Trim(), value.Category.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? Categories.FirstOrDefault();
            _ = LoadServiceUpsellsAsync(value.Id);
        }

        partial void OnSelectedCategoryChanged(ServiceCategory? value)
        {
            OnPropertyChanged(nameof(HasSelection));
            if (value == null) return;
            // Only the shared name field is filled, because a category has no other editable
            // values.
            EditName = value.Name;
        }

        partial void OnSelectedServiceUpsellChanged(ServiceUpsell? value)
        {
            OnPropertyChanged(nameof(HasServiceUpsell));
            // Clearing the upsell selection resets the upsell editor to the same defaults the
            // fields start with.
            if (value == null)
            {
                EditUpsellName = string.Empty;
                EditUpsellDescription = string.Empty;
                EditUpsellPrice = "10";
                EditUpsellMinutes = "10";
                return;
            }

            EditUpsellName = value.Name;
            EditUpsellDescription = value.Description ?? string.Empty;
            EditUpsellPrice = value.Price.ToString("0.##");
            EditUpsellMinutes = value.ExtraMinutes.ToString();
        }
    }
}
