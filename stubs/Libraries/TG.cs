// Stand-in for the TG libraries: helpers, the data fabric's in-memory store and the systemd shutdown token.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace TG.Helpers
{
  public static class ObjectExtensions
  {
    public static T NotNull<T>(this T value, [CallerArgumentExpression(nameof(value))] string name = null)
      where T : class
      => value ?? throw new ArgumentNullException(name);

    public static string GetFullName(this Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";
  }
}

namespace TG.DataFabric
{
  public class DataContext
  {
    readonly ConcurrentDictionary<long, object> _records = new();
    long _lastId;

    public long Save(long id, object record)
    {
      id = id == 0 ? Interlocked.Increment(ref _lastId) : id;
      _records[id] = record;
      return id;
    }

    public T Get<T>(long id) where T : class => _records.GetValueOrDefault(id) as T;
  }

  public static class CallDataContext
  {
    static readonly AsyncLocal<string> _contextId = new();

    public static string ContextId => _contextId.Value ??= Guid.NewGuid().ToString("N");
  }
}

namespace TG.Messaging.Systemd
{
  public static class ShutdownToken
  {
    static readonly CancellationTokenSource _source = new();

    public static CancellationToken Token => _source.Token;

    public static void Signal() => _source.Cancel();
  }
}
