/*
 * Contract for managing preview databases: deleting, finding by ID, listing, creating with a
 * helper callback, and reloading the cached list.
 */
using System;
using System.Collections.Generic;
using RallaRen.Library.Entities;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public interface IPreviewDatabaseService
    {
        void Delete(int id);

        PreviewDatabase FindById(int id);

        List<PreviewDatabase> GetAll();

        string Create(PreviewDatabase previewDatabase, Action<string, string, string, string> creationHelper);

        void Refresh();
    }
}
