/*
 * Holds the list of apps read from the JSON "items" property and builds lookup tables from it each
 * time they are read. The category property walks each app's metadata and maps each display
 * sequence to a category code. The promotion property maps lowercased internal names to promotion
 * material in the same way. Both build a new dictionary on every access, so every read repeats the
 * full scan.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalveLio.Core.Models
{
    public class IxtelinServerManifestData
    {
        public Dictionary<int, IxtelinAppLocalCategory> IxtelinServerAppsCategoryDict
        {
            get
            {
                Dictionary<int, IxtelinAppLocalCategory> categories = new Dictionary<int, IxtelinAppLocalCategory>();
                foreach(IxtelinServerApp app in IxtelinServerApps)
                {
                    if(app != null && app.Metadata != null && app.Metadata.AppCategory != null)
                    {
                        foreach(IxtelinServerAppCategory category in app.Metadata.AppCategory)
                        {
                            // If two categories share a DisplaySequence, for example 3, the first
                            // one found keeps the slot and later ones are skipped, so Add never
                            // meets a duplicate key.
                            if(!categories.ContainsKey(category.DisplaySequence))
                            {
                                categories.Add(category.DisplaySequence, category.CategoryCode);
                            }
                        }
                    }
                }
                return categories;
            }
        }
        public Dictionary<string, IxtelinServerAppPromotionMaterial> IxtelinServerAppsPromotionDict
        {
            get
            {
                Dictionary<string, IxtelinServerAppPromotionMaterial> prom = new Dictionary<string, IxtelinServerAppPromotionMaterial>();
                foreach (IxtelinServerApp app in IxtelinServerApps)
                {
                    if (app != null && app.Metadata != null && app.Metadata.AppPromotionMaterial != null)
                    {
                        // Lowercasing means "AppX" and "appx" share one key, and only the first
                        // app found under that key is kept.
                        if (!prom.ContainsKey(app.AppInternalName.ToLower()))
                        {
                            prom.Add(app.AppInternalName.ToLower(), app.Metadata.AppPromotionMaterial);
                        }
                    }
                }
                return prom;
            }
        }
        public IxtelinServerApp GetIxtelinApp(string name)
        {
            // This match is exact and case-sensitive, unlike the lowercased keys above; List.Find
            // returns null when no app has this name.
            return IxtelinServerApps.Find(p => p.AppInternalName == name);
        }
        [JsonPropertyName("items")]
        public List<IxtelinServerApp> IxtelinServerApps { get; set; } = new List<IxtelinServerApp>();
    }
}
