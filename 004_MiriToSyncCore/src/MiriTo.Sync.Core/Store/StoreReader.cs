using Microsoft.Data.Sqlite;

namespace MiriTo.Sync.Core.Store;
