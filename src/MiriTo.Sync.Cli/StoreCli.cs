using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Windows;

/// <summary><c>store add|active|remove</c>: pairing this PC with stores.</summary>
static class StoreCli
{
    public static int Run(string[] args, LocalStore db)
    {
        var command = args.ElementAtOrDefault(1);
        if (command == "add")
        {
            // Needs both the url and the pairing code.
            if (args.Length < 4) throw new InvalidOperationException("Use: store add <url> <pairing code>.");
            var conn = Stores.PairAsync(db, args[2], args[3]).GetAwaiter().GetResult();
            Console.WriteLine($"Paired with {conn.SiteName} ({conn.SiteId}) at {conn.SiteUrl}.");
            return 0;
        }
        // Only add, active and remove are accepted; anything else ends with the usage text.
        if (command is not ("active" or "remove"))
            throw new InvalidOperationException("Use: store add <url> <pairing code> | store active <store id> | store remove <store id>.");
        var id = args.ElementAtOrDefault(2) ?? throw new InvalidOperationException("Give the store id (see: stores).");
        var store = db.Store(id) ?? throw new InvalidOperationException("Unknown store id.");
        if (command == "remove")
        {
            Stores.UnpairAsync(db, store).GetAwaiter().GetResult();
            Console.WriteLine($"Unpaired {store.SiteUrl}.");
            return 0;
        }
        // Each store is saved with Active set only for the given id, so exactly one store ends up
        // active.
        foreach (var s in db.Stores())
        {
            s.Active = s.SiteId == id;
            db.SaveStore(s);
        }
        Console.WriteLine($"{store.SiteUrl} is the active store.");
        return 0;
    }
}
