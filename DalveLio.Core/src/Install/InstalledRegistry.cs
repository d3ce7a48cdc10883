/*
 * Keeps the installed apps in memory and mirrors them into a JSON file in the data folder. The
 * constructor loads the file once, and each add, update or remove rewrites the whole file while
 * holding the lock. Readers get a copy of the list, so they can enumerate it while another thread
 * changes the registry. The events are raised after the lock is released, one per changed app, so
 * a slow handler does not block other threads that use the registry.
 */
using Microsoft.Extensions.Logging;
using DalveLio.Core.Events;
using DalveLio.Core.Models;
using DalveLio.Core.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DalveLio.Core.Install
{
    /// <summary>
    /// The record of the apps installed through this program, kept as JSON in the data folder.
    /// Names are matched ignoring case.
    /// </summary>
    internal class InstalledRegistry
    {
        private const string RecordFileName = "InstalledApps.json";

        private readonly ILogger _logger;
        private readonly string _recordPath;
        private readonly object _lock = new object();
        /// <summary>
        /// Guarded by _lock; after each Save it matches the file.
        /// </summary>
        private readonly List<IxtelinLocalApp> _apps;

        public InstalledRegistry(string dataFolder, ILogger logger)
        {
            _logger = logger;
            _recordPath = Path.Combine(dataFolder, RecordFileName);
            // A missing or unreadable file gives an empty registry, not an exception.
            _apps = Load();
        }

        public event EventHandler<InstalledAppAddedArgs>? InstalledAppAdded;
        public event EventHandler<InstalledAppRemovedArgs>? InstalledAppRemoved;
        public event EventHandler<InstalledAppUpdatedArgs>? InstalledAppUpdated;

        public List<IxtelinLocalApp> GetApps()
        {
            lock (_lock)
            {
                // Copies only the list; the app objects are the same references the registry
                // holds.
                return _apps.ToList();
            }
        }

        public IxtelinLocalApp? GetApp(string name)
        {
            lock (_lock)
            {
                // The first app whose name matches, ignoring case, or null.
                return _apps.Find(x => string.Equals(x.InternalName, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public void AddOrUpdateApp(IxtelinLocalApp app)
        {
            AddOrUpdateApps(new List<IxtelinLocalApp> { app });
        }

        /// <summary>
        /// An app already recorded under the same name is replaced (InstalledAppUpdated), any
        /// other is added (InstalledAppAdded).
        /// </summary>
        public void AddOrUpdateApps(List<IxtelinLocalApp> apps)
        {
            var added = new List<IxtelinLocalApp>();
            var updated = new List<IxtelinLocalApp>();

            lock (_lock)
            {
                foreach (var app in apps)
                {
                    // Matching ignores case, so an app named "Core" replaces one recorded as
                    // "core", and the new object's casing is what gets stored.
                    int index = _apps.FindIndex(x => string.Equals(x.InternalName, app.InternalName, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        _apps[index] = app;
                        updated.Add(app);
                    }
                    else
                    {
                        _apps.Add(app);
                        added.Add(app);
                    }
                }

                // One write per batch. If it throws, the in-memory list has already changed and no
                // events are raised.
                Save();
            }

            // Added events fire before updated ones, whatever the order in the input list.
            added.ForEach(x => InstalledAppAdded?.Invoke(this, new InstalledAppAddedArgs(x)));
            updated.ForEach(x => InstalledAppUpdated?.Invoke(this, new InstalledAppUpdatedArgs(x)));
        }

        public void RemoveApp(string name)
        {
            IxtelinLocalApp? app;

            lock (_lock)
            {
                app = _apps.Find(x => string.Equals(x.InternalName, name, StringComparison.OrdinalIgnoreCase));
                if (app == null)
                {
                    // An unknown name changes nothing, writes nothing and raises no event.
                    return;
                }

                _apps.Remove(app);
                Save();
            }

            InstalledAppRemoved?.Invoke(this, new InstalledAppRemovedArgs(app));
        }

        /// <summary>
        /// The recorded module of that name with the version installed now, read from the
        /// registry value the manifest names; null when it is not recorded or not found installed.
        /// </summary>
        public IxtelinLocalAppModule? ScanModule(string moduleInternalName)
        {
            // Searches the modules of every recorded app and takes the first match; module names
            // compare exactly here, unlike app names.
            var module = GetApps().SelectMany(x => x.Modules).FirstOrDefault(x => x.ModuleInternalName == moduleInternalName);
            return module != null && AppScanner.ScanAppModule(module) ? module : null;
        }

        private List<IxtelinLocalApp> Load()
        {
            try
            {
                if (File.Exists(_recordPath))
                {
                    // A file holding JSON null also gives an empty list.
                    return JsonSerializer.Deserialize<List<IxtelinLocalApp>>(File.ReadAllText(_recordPath)) ?? new List<IxtelinLocalApp>();
                }
            }
            catch (Exception ex)
            {
                // The null check lets the registry run without a logger.
                _logger?.LogWarning(ex, $"The installed-apps record {_recordPath} could not be read.");
            }

            return new List<IxtelinLocalApp>();
        }

        private void Save()
        {
            // Creates the data folder if it does not exist yet, so the first save succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
            // Properties marked JsonIgnore on the app, such as the error code and the progress,
            // are not written; InstallStatus is.
            File.WriteAllText(_recordPath, JsonSerializer.Serialize(_apps));
        }
    }
}
