/*
 * Generic EF Core data access over one entity set of SalonDbContext, where each public operation
 * hands its database work as a delegate to a shared SalonDbGate. Derived repositories reach the
 * same gate through the protected RunAsync overloads. List reads use no-tracking queries, and each
 * write calls SaveChangesAsync inside the same delegate. Update and delete first look for an
 * already tracked instance with the same primary key, so the context never has to track two
 * objects for one key.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
namespace SalonManagement.Repositories;
public class Repository<T> : Interfaces.IRepository<T> where T : class
{
    protected readonly SalonDbContext Context;
    protected readonly DbSet<T> DbSet;
    private readonly SalonDbGate _gate;
    public Repository(SalonDbContext context, SalonDbGate gate)
    {
        Context = context;
        _gate = gate;
        DbSet = context.Set<T>();
    }
    /// <summary>
    /// FindAsync checks entities the context already tracks before it queries, and the entity it
    /// returns is tracked.
    /// </summary>
    public virtual Task<T?> GetByIdAsync(int id) =>
        _gate.RunAsync(async () => await DbSet.FindAsync(id).AsTask().ConfigureAwait(false));
    public virtual Task<IReadOnlyList<T>> GetAllAsync() =>
        _gate.RunAsync(async () => (IReadOnlyList<T>)await DbSet.AsNoTracking().ToListAsync().ConfigureAwait(false));
    public virtual Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate) =>
        _gate.RunAsync(async () => (IReadOnlyList<T>)await DbSet.AsNoTracking().Where(predicate).ToListAsync().ConfigureAwait(false));
    /// <summary>
    /// Returns the same instance that was passed in, after the save, so the caller's object carries
    /// any values the save wrote back.
    /// </summary>
    public virtual Task<T> AddAsync(T entity) =>
        _gate.RunAsync(async () => { await DbSet.AddAsync(entity).ConfigureAwait(false); await Context.SaveChangesAsync().ConfigureAwait(false); return entity; });
    public virtual Task UpdateAsync(T entity) =>
        _gate.RunAsync(async () =>
        {
            // If the context already tracks another object with the same key, say a detached copy
            // with Id 5 next to a tracked Id 5, setting the copy to Modified would throw, so its
            // values are copied onto the tracked one instead.
            var tracked = FindTrackedInstance(entity);
            if (tracked != null)
            {
                // When the caller passed the tracked object itself, change tracking already sees
                // its edits, so there is nothing to copy.
                if (!ReferenceEquals(tracked, entity))
                    Context.Entry(tracked).CurrentValues.SetValues(entity);
            }
            else
            {
                // An untracked entity is attached as Modified, so all of its mapped properties are
                // written.
                Context.Entry(entity).State = EntityState.Modified;
            }
            await Context.SaveChangesAsync().ConfigureAwait(false);
        });
    public virtual Task DeleteAsync(T entity) =>
        _gate.RunAsync(async () =>
        {
            // Removing a detached duplicate would clash with the tracked instance, so the tracked
            // instance is removed when there is one.
            var tracked = FindTrackedInstance(entity);
            if (tracked != null)
                DbSet.Remove(tracked);
            else
                DbSet.Remove(entity);
            await Context.SaveChangesAsync().ConfigureAwait(false);
        });
    public virtual Task<int> SaveChangesAsync() => _gate.RunAsync(() => Context.SaveChangesAsync());
    protected Task RunAsync(Func<Task> work) => _gate.RunAsync(work);
    protected Task<TResult> RunAsync<TResult>(Func<Task<TResult>> work) => _gate.RunAsync(work);
    /// <summary>
    /// Reads the key values from the entity by reflection, using the key property names from the
    /// model, then scans DbSet.Local and compares each key part with object.Equals. Boxed values
    /// compare by value, so a composite key (2, 7) matches a local entity holding 2 and 7. Returns
    /// null when the model has no primary key for T.
    /// </summary>
    private T? FindTrackedInstance(T entity)
    {
        var entityType = Context.Model.FindEntityType(typeof(T));
        var key = entityType?.FindPrimaryKey();
        if (key == null || key.Properties.Count == 0)
            return null;
        var keyValues = key.Properties.Select(p => typeof(T).GetProperty(p.Name)?.GetValue(entity)).ToArray();
        return DbSet.Local.FirstOrDefault(local =>
        {
            for (var i = 0; i < key.Properties.Count; i++)
            {
                var localValue = typeof(T).GetProperty(key.Properties[i].Name)?.GetValue(local);
                if (!Equals(localValue, keyValues[i]))
                    return false;
            }
            return true;
        });
    }
}
