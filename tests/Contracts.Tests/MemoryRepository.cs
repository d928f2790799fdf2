using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace Contracts.Tests
{
    /// <summary>
    /// In-memory repositories the domain services are given in place of the SQL Server ones.
    /// </summary>
    internal class MemoryRepository<T> : IRepository<T> where T : BaseEntity
    {
        public readonly List<T> Items = new List<T>();
        public T GetSingle(int id) => throw new NotSupportedException();
        public void Delete(T entity) => Items.Remove(entity);
        public virtual void Delete(int id) => throw new NotSupportedException();
        public void Save(T entity) => Items.Add(entity);
        public List<T> GetAll() => Items.ToList();
        public long Count() => Items.Count;
    }

    internal class MemoryRules : MemoryRepository<Rule>, IRulesRepository
    {
        public int GetRulesCountForPreviewDatabase(int previewDatabaseId) => Items.Count(r => r.PreviewDatabaseId == previewDatabaseId);
    }

    internal class MemoryFilterSettings : MemoryRepository<FilterSetting>, IFilterSettingsRepository
    {
    }

    internal class MemoryPreviewDatabases : MemoryRepository<PreviewDatabase>, IPreviewDatabasesRepository
    {
        public readonly List<int> Deleted = new List<int>();
        public override void Delete(int id) => Deleted.Add(id);
    }

    internal class MemorySettings : IConfigurationSettingsRepository
    {
        public StorageType Storage;
        public StorageType GetStorageType() => Storage;
        public void SetStorageType(StorageType value) => Storage = value;
        public string GetConfigurationStorageConnectionString() => "Data Source=localhost;Initial Catalog=Config";
        public string GetLicense() => null;
    }
}
