/*
 * Melvinix's history data classes (HistoryDC.dbml): the stock movements and the journal as the
 * history screens read them.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace MelvinixDataLib.HistoryModel
{
    public class HistoryDCDataContext : DataContext
    {
        public HistoryDCDataContext(string connection) : base(connection) { }

        public Table<InventoryTransaction> InventoryTransactions { get { return GetTable<InventoryTransaction>(); } }
        public Table<Journal> Journals { get { return GetTable<Journal>(); } }
    }

    [Table(Name = "dbo.InventoryTransaction")]
    public class InventoryTransaction
    {
        [Column(DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int ID;
        [Column(DbType = "NVarChar(50)")]
        public string PartNumber;
        [Column]
        public double? Quantity;
        [Column(Name = "DateTime")]
        public DateTime TransactionDate;
    }

    [Table(Name = "dbo.Journal")]
    public class Journal
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int JournalKey;
        [Column(DbType = "NVarChar(20)")]
        public string Client;
    }
}
