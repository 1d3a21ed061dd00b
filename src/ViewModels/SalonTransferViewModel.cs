/*
 * Lets the user export, import and sync customers and gift cards through an
 * ISalonDataTransferService, with file formats, a SQL Server or MySQL connection, or the cloud as
 * the other side. Export and import commands first show a save or open dialog, and server commands
 * build connection settings from the bound fields when they run. Every operation goes through
 * RunAsync, which uses Busy to block overlapping runs and writes either the service's result
 * message or the exception message to Status. Engine holds the selected database kind, and the two
 * boolean properties present it as a pair of radio options.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SalonManagement.Services.DataTransfer;

namespace SalonManagement.ViewModels;

public partial class SalonTransferViewModel : ObservableObject
{
    private readonly ISalonDataTransferService _transfer;

    public SalonTransferViewModel(ISalonDataTransferService transfer)
    {
        _transfer = transfer;
    }

    [ObservableProperty]
    private string _engine = "sqlserver";

    [ObservableProperty]
    private string _server = string.Empty;

    [ObservableProperty]
    private string _port = string.Empty;

    [ObservableProperty]
    private string _database = string.Empty;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _useWindowsAuth;

    [ObservableProperty]
    private string _customerTable = string.Empty;

    [ObservableProperty]
    private string _giftCardTable = string.Empty;

    [ObservableProperty]
    private bool _replaceExisting;

    [ObservableProperty]
    private string _status = "Local customers and gift cards stay in place until a transfer succeeds.";

    [ObservableProperty]
    private bool _busy;

    public bool IsSqlServer
    {
        get => Engine == "sqlserver";
        // Setting false does nothing, so unchecking one option never clears Engine; only the newly
        // checked option writes it.
        set { if (value) Engine = "sqlserver"; }
    }

    public bool IsMySql
    {
        get => Engine == "mysql";
        set { if (value) Engine = "mysql"; }
    }

    /// <summary>
    /// IsSqlServer and IsMySql are computed from Engine, so they are re-announced here or bound
    /// radio buttons would show stale state.
    /// </summary>
    partial void OnEngineChanged(string value)
    {
        OnPropertyChanged(nameof(IsSqlServer));
        OnPropertyChanged(nameof(IsMySql));
    }

    [RelayCommand]
    private Task ExportJsonAsync() => ExportAsync("json", "JSON (*.json)|*.json", "salon-customers-giftcards.json");

    [RelayCommand]
    private Task ExportExcelAsync() => ExportAsync("excel", "Excel (*.xlsx)|*.xlsx", "salon-customers-giftcards.xlsx");

    [RelayCommand]
    private Task ExportCsvAsync() => ExportAsync("csv", "CSV zip (*.zip)|*.zip", "salon-customers-giftcards.zip");

    [RelayCommand]
    private Task ExportSqliteAsync() => ExportAsync("sqlite", "SQLite (*.db)|*.db", "salon-customers-giftcards.db");

    [RelayCommand]
    private async Task ImportFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import customers and gift cards",
            Filter = "Transfer files|*.json;*.xlsx;*.xls;*.zip;*.csv;*.db;*.sqlite|All files|*.*"
        };

        // ShowDialog returns bool?, so both false (cancelled) and null end the command without
        // importing.
        if (dialog.ShowDialog() != true)
            return;

        await RunAsync(() => _transfer.ImportAsync(dialog.FileName, ReplaceExisting))
            .ConfigureAwait(true);
    }

    [RelayCommand]
    private Task PushServerAsync() => RunAsync(() => _transfer.PushSqlAsync(Login()));

    [RelayCommand]
    private Task PullServerAsync() => RunAsync(() => _transfer.PullSqlAsync(Login(), ReplaceExisting));

    [RelayCommand]
    private Task PullCloudAsync() => RunAsync(() => _transfer.PullCloudAsync(ReplaceExisting));

    [RelayCommand]
    private Task PushCloudAsync() => RunAsync(() => _transfer.PushGiftCardsToCloudAsync());

    /// <summary>
    /// Format is the service's key for the output type, while filter and fileName only shape the
    /// save dialog.
    /// </summary>
    private async Task ExportAsync(string format, string filter, string fileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export customers and gift cards",
            Filter = filter,
            FileName = fileName
        };

        if (dialog.ShowDialog() != true)
            return;

        await RunAsync(() => _transfer.ExportAsync(format, dialog.FileName))
            .ConfigureAwait(true);
    }

    private SalonSqlLogin Login()
    {
        // A blank or non-numeric port such as "abc" makes TryParse yield 0, and no error is raised
        // here.
        _ = int.TryParse(Port, out var port);
        // Windows authentication is passed on only for SQL Server, so it is false for MySQL even
        // when the box is checked.
        return new SalonSqlLogin
        {
            Engine = Engine,
            Server = Server,
            Port = port,
            Database = Database,
            Username = Username,
            Password = Password,
            UseWindowsAuth = UseWindowsAuth && IsSqlServer,
            CustomerTable = CustomerTable,
            GiftCardTable = GiftCardTable
        };
    }

    private async Task RunAsync(Func<Task<SalonTransferResult>> work)
    {
        // A command started while another is running is dropped, not queued.
        if (Busy)
            return;

        Busy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Status and Busy are set
            // back on the UI thread.
            var result = await work().ConfigureAwait(true);
            Status = result.Message;
        }
        catch (Exception ex)
        {
            // Failures never reach the caller; the user only sees the exception message.
            Status = ex.Message;
        }
        finally
        {
            // Busy is cleared even after an exception, so later commands are not blocked.
            Busy = false;
        }
    }
}
