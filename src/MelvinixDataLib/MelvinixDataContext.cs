/*
 * Melvinix's LINQ to SQL data classes (Melvinix.dbml): the tables the program reads, each column
 * mapped as the database holds it.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace MelvinixDataLib
{
    public class MelvinixDataContext : DataContext
    {
        public MelvinixDataContext(string connection) : base(connection) { }

        public Table<Journal> Journals { get { return GetTable<Journal>(); } }
        public Table<ACCJournal> ACCJournals { get { return GetTable<ACCJournal>(); } }
    }

    [Table(Name = "dbo.Journal")]
    public class Journal
    {
        [Column(DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int JournalKey;
        [Column(DbType = "NVarChar(20)")]
        public string Client;
        [Column(DbType = "DateTime")]
        public DateTime? JournalDate;
        [Column(DbType = "NVarChar(50)")]
        public string JournalDesc;
        [Column(DbType = "NVarChar(20)")]
        public string Reference;
        [Column(DbType = "Decimal(18,2) NOT NULL")]
        public decimal Amount;
        [Column(DbType = "Bit NOT NULL")]
        public bool Posted;
    }

    [Table(Name = "[dbo].[ACCJournals]")]
    public class ACCJournal
    {
        [Column(DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int ID;
        [Column(DbType = "NVarChar(10)")]
        public string JournalType;
        [Column(DbType = "NVarChar(100) NOT NULL")]
        public string JournalDescription;
    }
}
