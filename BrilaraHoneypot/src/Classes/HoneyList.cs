using System.Text.Json;

namespace Brilara.Honeypot.Classes;

/// <summary>
///     A honeypot list, guarded by a lock that Dispose releases.
/// </summary>
public sealed class HoneyList : IDisposable
{
    private readonly ReaderWriterLockSlim hiveLock = new();
    private List<Honey> hive = new();

    /// <summary>
    ///     Gets a copy of the honeypots.
    /// </summary>
    public Honey[] HiveSnapshot
    {
        get
        {
            hiveLock.EnterReadLock();
            try
            {
                return hive.ToArray();
            }
            finally
            {
                hiveLock.ExitReadLock();
            }
        }
    }

    public void AddHoney(Honey honey) => Write(() => hive.Add(honey));

    public void ReplaceHoney(Honey honey, int index) => Write(() => hive[index] = honey);

    public string Serialize() => JsonSerializer.Serialize(HiveSnapshot);

    /// <summary>
    ///     Replaces the honeypots with serialized ones; null or blank text gives an empty list.
    /// </summary>
    public void Deserialize(string? text)
    {
        List<Honey> loaded = string.IsNullOrWhiteSpace(text) ? new() : JsonSerializer.Deserialize<List<Honey>>(text) ?? new();
        Write(() => hive = loaded);
    }

    public void Dispose() => hiveLock.Dispose();

    private void Write(Action change)
    {
        hiveLock.EnterWriteLock();
        try
        {
            change();
        }
        finally
        {
            hiveLock.ExitWriteLock();
        }
    }
}
