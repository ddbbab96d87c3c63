namespace MiriTo.Sync.Core.Licensing;

/// <summary>Where the store stands against the module's coverage policy.</summary>
public enum LicenceState
{
  /// <summary>The module is run as its own product: always allowed.</summary>
  Unenforced,
  /// <summary>An entitled store.</summary>
  Licensed,
  /// <summary>The store is within the free-usage threshold.</summary>
  Free,
  /// <summary>Not entitled.</summary>
  NotCovered,
}
