namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Hosts the local payroll API.
/// </summary>
public interface IPayrollApiHost
{
    void Start();
    void Stop();
    /// <summary>
    /// Both members are read-only.
    /// </summary>
    bool IsListening { get; }
    string ListenUrl { get; }
}
